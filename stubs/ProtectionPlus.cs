// Stand-in for the Protection PLUS SDK (com.softwarekey.Client.Licensing and .Licensing.Network), on which
// DorleRa's license class is built; the real SDK can't be had here. License files and session certificates are
// signed XML: <Signed><Content>…</Content><Signature>…</Signature></Signed>, the signature RSA with SHA-256
// over the content, checked against the author's key (a Base64 RSA public key blob). With the placeholder key in
// ProtectionPLUSLicense none verifies, and loading one fails with error 9001.
// Error numbers: 9001 not signed with the author's key, 9002 a file could not be saved, 9102 the licence
// server's refusal (LicenseServer.cs), 9203 the license has expired, 9300 no session certificate, 9301 the
// system date is outside the session's allocation, 9400 a system identifier is not the one activated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;

namespace com.softwarekey.Client.Licensing
{
	public class AuthorEncryptionKey
	{
		private readonly string sKey;

		public AuthorEncryptionKey(string sEncryptionKeyID, string sKey)
		{
			EncryptionKeyID = sEncryptionKeyID;
			this.sKey = sKey;
		}

		public string EncryptionKeyID { get; private set; }

		// The content of a signed document, or null when it is not signed with this key.
		internal XElement Verify(string sSignedXml)
		{
			try
			{
				XElement signed = XElement.Parse(sSignedXml);
				XElement content = signed.Element("Content");
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
				{
					rsa.ImportCspBlob(Convert.FromBase64String(sKey));
					byte[] abSignature = Convert.FromBase64String((string)signed.Element("Signature") ?? "");
					return content != null && rsa.VerifyData(Encoding.UTF8.GetBytes(content.ToString(SaveOptions.DisableFormatting)), abSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? content : null;
				}
			}
			catch (Exception e) when (e is XmlException || e is FormatException || e is CryptographicException)
			{
				return null;
			}
		}
	}

	public class LicenseError
	{
		private readonly string sMessage;

		public LicenseError(int iErrorNumber, int iExtendedErrorNumber, string sMessage, Exception errorException = null)
		{
			ErrorNumber = iErrorNumber;
			ExtendedErrorNumber = iExtendedErrorNumber;
			this.sMessage = sMessage;
			ErrorException = errorException;
		}

		public int ErrorNumber { get; private set; }
		public int ExtendedErrorNumber { get; private set; }
		public Exception ErrorException { get; private set; }

		public override string ToString()
		{
			return ErrorException == null ? sMessage : sMessage + " " + ErrorException.Message;
		}
	}

	public class CustomerInformation
	{
		public string CompanyName { get; internal set; }
	}

	// A license file: the license's details and the system identifiers of the installation it was activated on.
	public class License
	{
		private readonly AuthorEncryptionKey key;

		protected License(AuthorEncryptionKey key)
		{
			this.key = key;
		}

		public int LicenseID { get; private set; }
		public string ActivationPassword { get; private set; }
		public CustomerInformation Customer { get; private set; } = new CustomerInformation();
		public int QuantityOrdered { get; private set; }
		public bool Floating { get; private set; }
		public DateTime EffectiveEndDate { get; private set; }
		public DateTime SignatureDate { get; private set; }
		public List<string> SystemIdentifiers { get; private set; } = new List<string>();
		public string InstallationName { get; set; }
		public LicenseError LastError { get; protected set; }

		// False with LastError null when there is no file, with LastError set when it does not verify.
		protected bool LoadFile(string sPath)
		{
			LastError = null;
			if (!File.Exists(sPath))
				return false;

			XElement content = key.Verify(File.ReadAllText(sPath));
			if (content == null)
			{
				LastError = new LicenseError(9001, 0, "The license file " + sPath + " is not signed with the author's key.");
				return false;
			}

			LicenseID = (int)content.Element("LicenseID");
			ActivationPassword = (string)content.Element("ActivationPassword");
			Customer = new CustomerInformation { CompanyName = (string)content.Element("CompanyName") };
			QuantityOrdered = (int)content.Element("QuantityOrdered");
			Floating = (bool)content.Element("Floating");
			EffectiveEndDate = (DateTime)content.Element("EffectiveEndDate");
			SignatureDate = (DateTime)content.Element("SignatureDate");
			SystemIdentifiers = content.Elements("SystemIdentifier").Select(e => e.Value).ToList();
			return true;
		}

		protected bool SaveFile(string sPath, string sLicenseFile)
		{
			try
			{
				File.WriteAllText(sPath, sLicenseFile);
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				LastError = new LicenseError(9002, 0, "The license file " + sPath + " could not be saved.", e);
				return false;
			}
		}

		// The license must not have expired, and each identifier of this system must be one it was activated on.
		protected bool ValidateLicense(List<SystemIdentifierAlgorithm> identifierAlgorithms)
		{
			LastError = null;
			if (DateTime.Today > EffectiveEndDate)
				LastError = new LicenseError(9203, 0, "The license expired on " + EffectiveEndDate.ToShortDateString() + ".");
			else if (!identifierAlgorithms.All(a => SystemIdentifiers.Contains(a.GetIdentifier())))
				LastError = new LicenseError(9400, 0, "This system is not the one the license was activated on.");
			return LastError == null;
		}
	}

	public abstract class SystemIdentifierAlgorithm
	{
		protected abstract string Value { get; }

		public string GetIdentifier()
		{
			return GetType().Name + "=" + Value;
		}
	}

	public class NicIdentifierAlgorithm : SystemIdentifierAlgorithm
	{
		protected override string Value
		{
			get
			{
				return string.Join(",", NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.Select(n => n.GetPhysicalAddress().ToString()).OrderBy(s => s));
			}
		}
	}

	public class ComputerNameIdentifierAlgorithm : SystemIdentifierAlgorithm
	{
		protected override string Value { get { return Environment.MachineName; } }
	}

	// Where no volume serial number can be read, the name and size of the drive that holds the user's files.
	public class HardDiskVolumeSerialIdentifierAlgorithm : SystemIdentifierAlgorithm
	{
		protected override string Value
		{
			get
			{
				DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
				return drive.Name + drive.TotalSize;
			}
		}
	}

	public class UserNameIdentifierAlgorithm : SystemIdentifierAlgorithm
	{
		protected override string Value { get { return Environment.UserName; } }
	}
}

namespace com.softwarekey.Client.Licensing.Network
{
	// A floating session's certificate: which session holds a seat, and until when.
	public class NetworkSessionCertificate
	{
		// bEncrypted and bSigned say how the real SDK keeps the file; here it is always signed XML.
		public NetworkSessionCertificate(AuthorEncryptionKey key, string sPath, bool bEncrypted, bool bSigned)
			: this(key, File.Exists(sPath) ? File.ReadAllText(sPath) : "")
		{
		}

		internal NetworkSessionCertificate(AuthorEncryptionKey key, string sSignedXml)
		{
			SignedXml = sSignedXml;
			XElement content = key.Verify(sSignedXml);
			if (content == null)
			{
				LastError = new LicenseError(9001, 0, "The session certificate is not signed with the author's key.");
				return;
			}

			SessionID = (string)content.Element("SessionID");
			LastPollDate = (DateTime)content.Element("LastPollDate");
			AllocatedDate = (DateTime)content.Element("AllocatedDate");
			AllocatedUntilDate = (DateTime)content.Element("AllocatedUntilDate");
		}

		public string SignedXml { get; private set; }
		public string SessionID { get; private set; }
		public DateTime LastPollDate { get; private set; }
		public DateTime AllocatedDate { get; private set; }
		public DateTime AllocatedUntilDate { get; private set; }
		internal LicenseError LastError { get; private set; }
	}

	// A floating license session with the licence server. Encrypting and signing the requests, and the system
	// identifiers, shape the real SDK's requests; the stand-in server needs none of them.
	public class NetworkSession
	{
		private readonly AuthorEncryptionKey key;
		private readonly string sCertificatePath;

		public NetworkSession(AuthorEncryptionKey key, bool bEncrypt, bool bSign, List<SystemIdentifierAlgorithm> identifierAlgorithms
			, string sCertificatePath, bool bLoadCertificate)
		{
			this.key = key;
			this.sCertificatePath = sCertificatePath;
			if (bLoadCertificate)
				Take(new NetworkSessionCertificate(key, sCertificatePath, bEncrypt, bSign));
		}

		public NetworkSessionCertificate Certificate { get; private set; }
		public LicenseError LastError { get; private set; }

		public bool OpenSession(int iLicenseID, string sPassword, string sInstallationName, XmlNetworkFloatingService service)
		{
			string sCertificate;
			LastError = service.OpenSession(iLicenseID, sPassword, sInstallationName, out sCertificate);
			return LastError == null && Take(new NetworkSessionCertificate(key, sCertificate));
		}

		public bool PollSession(XmlNetworkFloatingService service)
		{
			string sCertificate;
			LastError = service.PollSession(Certificate == null ? "" : Certificate.SessionID, out sCertificate);
			return LastError == null && Take(new NetworkSessionCertificate(key, sCertificate));
		}

		public bool CloseSession(XmlNetworkFloatingService service)
		{
			LastError = service.CloseSession(Certificate == null ? "" : Certificate.SessionID);
			return LastError == null;
		}

		// Forgets the session here: its certificate file is deleted.
		public void ClearSession()
		{
			File.Delete(sCertificatePath);
			Certificate = null;
		}

		private bool Take(NetworkSessionCertificate certificate)
		{
			LastError = certificate.LastError;
			Certificate = LastError == null ? certificate : null;
			return LastError == null;
		}
	}

	// Validates a floating session: it must have a certificate, and the system date must lie in its allocation.
	// The other two arguments stand for further checks that the plug-in does not ask for (it passes null).
	public class NetworkSessionValidation
	{
		private readonly NetworkSession session;

		public NetworkSessionValidation(NetworkSession session, object furtherCheck1, object furtherCheck2)
		{
			this.session = session;
		}

		public LicenseError LastError { get; private set; }

		public bool Validate()
		{
			NetworkSessionCertificate certificate = session.Certificate;
			LastError = null;
			if (certificate == null)
				LastError = new LicenseError(9300, 0, "There is no session certificate.");
			else if (DateTime.UtcNow < certificate.AllocatedDate || DateTime.UtcNow > certificate.AllocatedUntilDate)
				LastError = new LicenseError(9301, 0, "The system date is outside the session's allocation.");
			return LastError == null;
		}
	}
}
