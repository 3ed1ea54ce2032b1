/*
 * Hands out new web service clients for the licence server, each pointed at its own service under
 * one base address.
 */
using com.softwarekey.Client.WebService.XmlLicenseFileService;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;

namespace DorleRa
{
	//The licence server's web services, with their address set
	internal class WebServiceHelper
	{
		/// <summary>
		/// Service names are appended directly, so this must end with a slash.
		/// </summary>
		private const string sServer = "https://dorlera.softwarekey.com/";

		public XmlLicenseFileService CreateXmlLicenseFileServiceObject()
		{
			return new XmlLicenseFileService { Url = sServer + "XmlLicenseFileService" };
		}

		public XmlNetworkFloatingService CreateXmlNetworkFloatingServiceObject()
		{
			return new XmlNetworkFloatingService { Url = sServer + "XmlNetworkFloatingService" };
		}
	}
}
