using System;

namespace DorleRa
{
	//The dialog Check shows when a stored license ID no longer loads: it asks for the license again as the activation dialog does.
	//Cancel, or closing it, gives DialogResult.Cancel; once a license is installed it gives DialogResult.OK.
	internal class LicenseForm : LicenseActivateForm
	{
		public LicenseForm(string sProgramName, DateTime dtReleaseDate)
			: base(sProgramName)
		{
		}
	}
}
