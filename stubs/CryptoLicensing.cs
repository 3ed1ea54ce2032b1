// Stand-in for LogicNP CryptoLicensing, the licence-code library that DMLicense links against; the real one
// can't be had here. A licence code is "<data>.<signature>", both Base64. The data's lines are the expiry date
// (yyyy-MM-dd, or empty), the most unique usage days and the most usage days (0: no limit), the features
// (comma separated) and the user data ("Name=value" fields). The signature is RSA with SHA-256 over the data,
// checked against ValidationKey, a Base64 RSA public key blob. With the placeholder keys in DMLicense.cs no
// code verifies: every code is InvalidSignature. Codes and their evaluation info are kept in the current
// user's registry.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LogicNP.CryptoLicensing
{
	public enum LicenseStatus
	{
		Valid = 0,
		InvalidSignature = 1,
		EvaluationExpired = 2,
		UniqueUsageDaysExceeded = 0x80
	}

	public enum LicenseStorageMode
	{
		ToRegistry
	}

	public class CryptoLicense
	{
		private bool bVerified;
		private int iMaxUniqueUsageDays;
		private int iMaxUsageDays;
		private string[] asFeatures = new string[0];
		private string sUserData = "";

		public string ValidationKey { get; set; }
		public LicenseStorageMode StorageMode { get; set; }
		public string LicenseCode { get; set; }
		public DateTime DateExpires { get; private set; }

		public bool HasDateExpires { get { return DateExpires != DateTime.MinValue; } }
		public bool HasMaxUniqueUsageDays { get { return iMaxUniqueUsageDays > 0; } }
		public bool HasMaxUsageDays { get { return iMaxUsageDays > 0; } }
		public int RemainingUniqueUsageDays { get { return Math.Max(0, iMaxUniqueUsageDays - UsedDays().Length); } }

		public int RemainingUsageDays
		{
			get
			{
				string[] asUsed = UsedDays();
				int iDaysSinceFirstUse = asUsed.Length == 0 ? 0 : (int)DateTime.Today.Subtract(DateTime.Parse(asUsed[0], CultureInfo.InvariantCulture)).TotalDays;
				return Math.Max(0, iMaxUsageDays - iDaysSinceFirstUse);
			}
		}

		public LicenseStatus Status
		{
			get
			{
				if (!bVerified)
					return LicenseStatus.InvalidSignature;
				if (Equals(Stored("Deactivated"), 1) || (HasDateExpires && DateTime.Now > DateExpires) || (HasMaxUsageDays && RemainingUsageDays == 0))
					return LicenseStatus.EvaluationExpired;
				if (HasMaxUniqueUsageDays && UsedDays().Length > iMaxUniqueUsageDays)
					return LicenseStatus.UniqueUsageDaysExceeded;
				return LicenseStatus.Valid;
			}
		}

		// Reads the stored code; false when there is none or its signature fails.
		public bool Load()
		{
			LicenseCode = Stored("LicenseCode") as string;
			if (!Verify())
				return false;

			string sToday = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			string[] asUsed = UsedDays();
			if (!asUsed.Contains(sToday))
			{
				using (RegistryKey key = Storage())
					key.SetValue("UsedDays", string.Join(";", asUsed.Concat(new[] { sToday })));
			}
			return true;
		}

		// Stores LicenseCode; true when its signature verifies.
		public bool Save()
		{
			using (RegistryKey key = Storage())
			{
				if (LicenseCode == null)
					key.DeleteValue("LicenseCode", false);
				else
					key.SetValue("LicenseCode", LicenseCode);
			}
			return Verify();
		}

		public void Remove()
		{
			using (RegistryKey key = Storage())
				key.DeleteValue("LicenseCode", false);
		}

		public void ResetEvaluationInfo()
		{
			using (RegistryKey key = Storage())
			{
				key.DeleteValue("UsedDays", false);
				key.DeleteValue("Deactivated", false);
			}
		}

		// Ends the license on this machine: it loads as expired from now on.
		public void Deactivate()
		{
			using (RegistryKey key = Storage())
				key.SetValue("Deactivated", 1);
		}

		public bool IsFeaturePresentEx(int iFeature)
		{
			return asFeatures.Contains(iFeature.ToString(CultureInfo.InvariantCulture));
		}

		public string GetUserDataFieldValue(string sName, string sSeparator)
		{
			string sField = sUserData.Split(new[] { sSeparator }, StringSplitOptions.None).FirstOrDefault(s => s.StartsWith(sName + "="));
			return sField == null ? null : sField.Substring(sName.Length + 1);
		}

		private bool Verify()
		{
			bVerified = false;
			DateExpires = DateTime.MinValue;
			iMaxUniqueUsageDays = iMaxUsageDays = 0;
			asFeatures = new string[0];
			sUserData = "";
			string[] asParts = (LicenseCode ?? "").Split('.');
			try
			{
				byte[] abData = Convert.FromBase64String(asParts[0]);
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
				{
					rsa.ImportCspBlob(Convert.FromBase64String(ValidationKey));
					bVerified = asParts.Length == 2
						&& rsa.VerifyData(abData, Convert.FromBase64String(asParts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
				if (bVerified)
				{
					string[] asData = Encoding.UTF8.GetString(abData).Split('\n');
					DateExpires = asData[0] == "" ? DateTime.MinValue : DateTime.Parse(asData[0], CultureInfo.InvariantCulture);
					iMaxUniqueUsageDays = int.Parse(asData[1], CultureInfo.InvariantCulture);
					iMaxUsageDays = int.Parse(asData[2], CultureInfo.InvariantCulture);
					asFeatures = asData[3].Split(',');
					sUserData = asData[4];
				}
			}
			catch (FormatException)
			{
			}
			catch (CryptographicException)
			{
			}
			return bVerified;
		}

		private string[] UsedDays()
		{
			return ((Stored("UsedDays") as string) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private object Stored(string sName)
		{
			using (RegistryKey key = Storage())
				return key.GetValue(sName);
		}

		// The storage of the codes of one validation key.
		private RegistryKey Storage()
		{
			using (SHA256 sha = SHA256.Create())
				return Registry.CurrentUser.CreateSubKey(@"Software\CryptoLicensing\" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ValidationKey))).Replace("-", ""));
		}
	}
}
