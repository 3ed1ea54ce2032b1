using System;

namespace DorleRa.Example
{
	//Does a DorleRa plug-in's part: checks the license as the plug-in loads, shows what is known of it,
	//and opens the activation dialog as the plug-in's license command does.
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			string sProgramName = args.Length > 0 ? args[0] : "Electrical";
			string sError;
			bool bLicensed = DMLicense.Check(false, sProgramName, new DateTime(2026, 8, 1), out sError);
			Console.WriteLine("Check: " + bLicensed + ", sError: " + sError);
			Console.WriteLine("About:" + DMLicense.AboutString(sProgramName));
			Console.WriteLine(DMLicense.GetExpirationText());
			DMLicense.Activate(sProgramName);
		}
	}
}
