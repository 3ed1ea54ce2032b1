// Stand-in for the Protection PLUS licence server behind its two web services: XmlLicenseFileService
// (activating and refreshing license files) and XmlNetworkFloatingService (floating sessions). The real server
// can't be had here. This one refuses every request with ErrorNumber 9102 (the transaction failed) and
// ExtendedErrorNumber 5008 (license ID or password not accepted). It sends nothing over the network, and
// nothing can make it accept.
using System.Collections.Generic;
using com.softwarekey.Client.Licensing;

namespace com.softwarekey.Client.WebService
{
	internal static class LicenseServer
	{
		internal static LicenseError Refusal()
		{
			return new LicenseError(9102, 5008, "The license server refused the request: the license ID or password was not accepted.");
		}
	}
}

namespace com.softwarekey.Client.WebService.XmlLicenseFileService
{
	public class XmlLicenseFileService
	{
		public string Url { get; set; }

		public LicenseError ActivateInstallation(int iLicenseID, string sPassword, string sInstallationName, List<string> systemIdentifiers, out string sLicenseFile)
		{
			sLicenseFile = null;
			return LicenseServer.Refusal();
		}

		public LicenseError RefreshLicense(int iLicenseID, string sInstallationName, out string sLicenseFile)
		{
			sLicenseFile = null;
			return LicenseServer.Refusal();
		}
	}
}

namespace com.softwarekey.Client.WebService.XmlNetworkFloatingService
{
	public class XmlNetworkFloatingService
	{
		public string Url { get; set; }

		public LicenseError OpenSession(int iLicenseID, string sPassword, string sInstallationName, out string sCertificate)
		{
			sCertificate = null;
			return LicenseServer.Refusal();
		}

		public LicenseError PollSession(string sSessionID, out string sCertificate)
		{
			sCertificate = null;
			return LicenseServer.Refusal();
		}

		public LicenseError CloseSession(string sSessionID)
		{
			return LicenseServer.Refusal();
		}
	}
}
