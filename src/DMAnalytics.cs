using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRa
{
	//Keeps the user's traits and demo property, and logs each tracked event with them to DorleRa\analytics.log
	//in the user's application data folder. Nothing is sent anywhere.
	internal static class DMAnalytics
	{
		public enum Traits { ppLicenseId, cryptoLicenseId }

		public static string HSContactID = "";

		private static Dictionary<Traits, string> traits = new Dictionary<Traits, string>();
		private static bool bDemo = false;

		public static void SetTrait(Traits trait, string sValue)
		{
			traits[trait] = sValue;
		}

		public static void SetDemoProperty(bool bIsDemo)
		{
			bDemo = bIsDemo;
		}

		public static void Track(string sEvent)
		{
			string sFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleRa");
			Directory.CreateDirectory(sFolder);
			File.AppendAllText(Path.Combine(sFolder, "analytics.log"), DateTime.UtcNow.ToString("o") + "\t" + sEvent + "\tdemo=" + bDemo
				+ "\tHSContactID=" + HSContactID + string.Concat(traits.Select(t => "\t" + t.Key + "=" + t.Value)) + Environment.NewLine);
		}
	}
}
