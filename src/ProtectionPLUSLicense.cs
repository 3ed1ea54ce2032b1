/*
 * Ties the licensing SDK's License base to one program's per-user folder, where license files are
 * read and written. Activation and refresh go through the licence server's XmlLicenseFileService,
 * and Validate compares this machine's identifiers with the ones in the file. Validate,
 * RefreshLicense and IsFloating read the properties that a successful Load fills. Failures are
 * kept in LastError, which GetError turns into message text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Licensing.Network;
using com.softwarekey.Client.WebService.XmlLicenseFileService;
using Application = Bricscad.ApplicationServices.Application;

namespace DorleRa
{
	//The program's Protection PLUS license. Its files live in the user's application data folder under DorleRa\<program name>.
	[Obfuscation(Exclude=false, Feature="all", ApplyToMembers=true)]
	internal class ProtectionPLUSLicense : License
	{
		internal static AuthorEncryptionKey key = new AuthorEncryptionKey("<ENCRYPTION_KEY_ID>", "<AUTHOR_ENCRYPTION_KEY>");

		internal string sAppDataFloatingLicense;
		internal string sAppDataLicense;
		private List<SystemIdentifierAlgorithm> identifierAlgorithms;

		/// <summary>
		/// The default identifiers are the network adapters' addresses, the computer name and the
		/// drive holding the user profile. Validation needs every one to match the activation, so a
		/// change to any one fails it.
		/// </summary>
		public ProtectionPLUSLicense(string sProgramName)
			: this(sProgramName, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new NicIdentifierAlgorithm(), new ComputerNameIdentifierAlgorithm(), new HardDiskVolumeSerialIdentifierAlgorithm() }))
		{
		}

		public ProtectionPLUSLicense(string sProgramName, List<SystemIdentifierAlgorithm> identifierAlgorithms)
			: base(key)
		{
			this.identifierAlgorithms = identifierAlgorithms;
			string sAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleRa", sProgramName);
			// Created here so that later writes of License.xml or FloatingSession.xml do not fail
			// for a missing folder.
			Directory.CreateDirectory(sAppDataFolder);
			sAppDataLicense = Path.Combine(sAppDataFolder, "License.xml");
			sAppDataFloatingLicense = Path.Combine(sAppDataFolder, "FloatingSession.xml");
		}

		public string EncryptionKeyID
		{
			get { return key.EncryptionKeyID; }
		}

		//Set for the customers whose virtual machines get a different MAC address after rebooting
		public static bool IsVM()
		{
			return DMUtil.RegGetBool("VM");
		}

		public bool Load()
		{
			string sReason;
			return Load(out sReason);
		}

		public bool Load(out string sReason)
		{
			bool bLoaded = LoadFile(sAppDataLicense);
			// LoadFile leaves LastError null when the file is missing, which is how the two
			// failure texts are told apart.
			sReason = bLoaded ? "" : LastError == null ? "There is no license file." : LastError.ToString();
			return bLoaded;
		}

		public bool Save(string sLicenseFile)
		{
			return SaveFile(sAppDataLicense, sLicenseFile);
		}

		public void Clear()
		{
			File.Delete(sAppDataLicense);
		}

		public bool RefreshLicense(XmlLicenseFileService licenseFileService, ref string sLicenseFile)
		{
			// The new file text comes back in sLicenseFile, but it is not saved or loaded here.
			LastError = licenseFileService.RefreshLicense(LicenseID, InstallationName, out sLicenseFile);
			return LastError == null;
		}

		public bool ActivateOnline(int iLicenseID, string sActivationPassword)
		{
			string sLicenseFile;
			LastError = new WebServiceHelper().CreateXmlLicenseFileServiceObject().ActivateInstallation(iLicenseID, sActivationPassword, InstallationName
				, identifierAlgorithms.Select(a => a.GetIdentifier()).ToList(), out sLicenseFile);
			// Save runs only after the server accepts. Saving does not load the new file, so the
			// properties still hold the earlier license.
			return LastError == null && Save(sLicenseFile);
		}

		//With bPrint, the result is written to the command line
		public bool Validate(bool bPrint)
		{
			bool bValid = ValidateLicense(identifierAlgorithms);
			if (bPrint)
			{
				Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nProtection Plus license " + LicenseID + (bValid ? " is valid." : " is not valid." + GetError()));
			}
			return bValid;
		}

		public bool IsFloating()
		{
			return Floating;
		}

		public void SaveCertificate(NetworkSession session)
		{
			File.WriteAllText(sAppDataFloatingLicense, session.Certificate.SignedXml);
		}

		public string GetError()
		{
			return GetError(LastError);
		}

		//The error's numbers and text, to be added to a message
		public string GetError(LicenseError error)
		{
			if (error == null)
				return "";

			// Error 9102 with extended error 5008 gives two line breaks, "Error 9102, extended
			// error 5008:", a line break and the error's text. A null error gives "", so callers
			// can append the result unconditionally.
			return "\n\nError " + error.ErrorNumber + ", extended error " + error.ExtendedErrorNumber + ":\n" + error.ToString();
		}
	}
}
