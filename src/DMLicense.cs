/*
 * Decides whether the add-in may run by combining two license systems: a CryptoLicensing license
 * kept in the registry (cl) and a Protection PLUS license file (pp), which can be node-locked or
 * floating through a network session. Check is the main entry point. It returns early from cached
 * static state when it can; otherwise it builds both objects through CreateLicense, tries a
 * permanent CL license, then loads, refreshes and validates the PP license, opening or polling a
 * floating session when needed. When the server or the file fails, it falls back to a CL "safety"
 * license written earlier by SetFallbackLicense. Activate and btnActivate_Click install a new PP
 * or CL code and clear bLicensed so the next Check evaluates from scratch. All state is static, so
 * every caller shares pp, cl and session, and most methods assume CreateLicense has already run.
 */
using System;
using System.Collections.Generic;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Licensing.Network;
using com.softwarekey.Client.WebService.XmlLicenseFileService;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;
using LogicNP.CryptoLicensing;
using Bricscad.ApplicationServices;
using System.Reflection;

using System.Windows.Forms;
using Application = Bricscad.ApplicationServices.Application;
using LicenseStatus = LogicNP.CryptoLicensing.LicenseStatus;

namespace DorleRa
{
	[Obfuscation(Exclude=false, Feature="all", ApplyToMembers=true)]
	internal class DMLicense
	{
		/// <summary>
		/// Floating-license session shared by Check, CloseNetworkSession and
		/// ValidateNetworkSession; null means no session is open or loaded from the certificate
		/// file.
		/// </summary>
		internal static NetworkSession session = null;
		/// <summary>
		/// Set after a successful validation. Together with NetworkSessionFails it lets
		/// ValidateNetworkSession report success through a short run of failures that follows a
		/// success.
		/// </summary>
		internal static bool NetworkSessionValidated = false;
		/// <summary>
		/// Count of failed validations in a row since the last success; ValidateNetworkSession
		/// resets it to 0 on success and again when it gives up after the fifth failure.
		/// </summary>
		internal static int NetworkSessionFails = 0;
		/// <summary>
		/// Set to true by UseFallbackLicense when the CL safety license is valid, and read by
		/// AboutString. Check declares a local with the same name and returns that local, so this
		/// field is tracked separately.
		/// </summary>
		internal static bool bUsingSafety = false;
		/// <summary>
		/// Display message from the most recent UseFallbackLicense call that used a valid safety
		/// license; AboutString shows it.
		/// </summary>
		internal static string sSafetyLicenseReason = "";
		/// <summary>
		/// Created once by CreateLicense and stored in the registry; holds the permanent, trial or
		/// safety code.
		/// </summary>
		internal static CryptoLicense cl;
		/// <summary>
		/// Created by CreateLicense and replaced after online activation. Remove and
		/// CreateExpiredLicense clear or replace it, so code that reads pp must run CreateLicense
		/// or Load first.
		/// </summary>
		internal static ProtectionPLUSLicense pp;

		/// <summary>
		/// Cached answer for the quick path in Check. Activation and Remove set it back to false so
		/// the next Check evaluates everything again.
		/// </summary>
		private static bool bLicensed = false;
		/// <summary>
		/// True when the current license came through a floating session; it makes the quick path
		/// poll the server instead of returning at once.
		/// </summary>
		private static bool bFloating = false;
		/// <summary>
		/// When true, Check returns false before any other test or dialog.
		/// </summary>
		private static bool bCheckReturnFalse = false;
		/// <summary>
		/// Time of the last "use anyway" choice for floating seats; Check skips polling for 300
		/// seconds after it.
		/// </summary>
		private static DateTime dtRecheckFloating = DateTime.UtcNow;
		/// <summary>
		/// Set by Check whenever it ends in demo mode, and reset to false at the start of each full
		/// check.
		/// </summary>
		public static bool IsDemo = false;

		/// <summary>
		/// Days after the PP signature date before Check tries an online refresh. Example: a
		/// license signed 9 days ago has days = 9 &gt; 7, so a refresh is attempted.
		/// </summary>
		static int iRefreshFrequency = 7;
		/// <summary>
		/// Days the PP license keeps working while the server cannot be reached. Example: at 9.6
		/// days Check warns that (int)(14 - 9.6) = 4 days remain; past 14 days it switches to the
		/// safety license.
		/// </summary>
		static int iRefreshRequired = 14;

		/// <summary>
		/// Within this many days after expiry, Check also sets bLicensed, so later quick checks
		/// pass without showing the expiry dialog again.
		/// </summary>
		static int iExpirationShortGracePeriod = 5;
		/// <summary>
		/// Below this many days after expiry the expiry dialog offers "Ignore and continue
		/// working"; at this number or more Check goes straight to demo mode.
		/// </summary>
		static int iExpirationLongGracePeriod = 15;

		/// <summary>
		/// Overload for callers that do not need the reason; it discards the out message.
		/// </summary>
		public static bool Check(bool bDoDialog, string sProgramName, DateTime dtReleaseDate)
		{
			string sError = "";
			return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
		}

		//Do not put any messageboxes in this until later in the method right before a dialog is shown
		//Several methods that call the Check method need it to return quickly and quietly
		public static bool Check(bool bDoDialog, string sProgramName, DateTime dtReleaseDate, out string sError)
		{
			// sError carries a short code back to callers: "DEMO", "QUIT", "30DAYEXPIRED", or
			// diagnostic text from a floating failure.
			sError = "";
			if (bCheckReturnFalse)
				return false;

			// Quick path, used only when a previous check succeeded and no dialog was requested. A
			// node-locked license returns at once; a floating one is checked at most every five
			// minutes.
			if (bLicensed && !bDoDialog)
			{
				if (!bFloating)
					return true;

				//No need to check anything if we did a floating check less than 5 minutes ago
				if (session != null)
				{
					if (session.Certificate != null)
					{
						// If the certificate was polled less than 300 seconds ago, the seat is
						// still considered held and no network call is made.
						if (DateTime.UtcNow.Subtract(session.Certificate.LastPollDate).TotalSeconds < 300)
						{
							return true;
						}
					}

					// Also skip polling for 300 seconds after the user chose to run without a free
					// floating seat.
					if (DateTime.UtcNow.Subtract(dtRecheckFloating).TotalSeconds < 300)
					{
						return true;
					}

					WebServiceHelper helper = new WebServiceHelper();
					XmlNetworkFloatingService floatingService = helper.CreateXmlNetworkFloatingServiceObject();
					// Poll the existing session to keep the seat; if both the poll and the
					// validation pass, the cached result stands.
					if (session.PollSession(floatingService))
					{
						if (ValidateNetworkSession(sProgramName))
						{
							return true;
						}
					}
					// The quick path failed, so release the seat and fall through to the full
					// check below, which can open a new session.
					CloseNetworkSession(sProgramName, false);
				}
			}

			// CreateLicense does nothing when cl and pp already exist, so repeated checks reuse
			// the same objects.
			CreateLicense(sProgramName);

			// These locals record the outcome of this pass. The local bUsingSafety becomes the
			// return value when a PP license file was found.
			bool bUsingSafety = false;
			bool DemoDateExpired = false;
			bool loaded_old_pp_license = false;

			// Demo state is recomputed each pass; the demo paths below set it again through
			// LogDemo.
			IsDemo = false;
			DMAnalytics.SetDemoProperty(false);

			//check for CL permanent license
			if (cl.Load())
			{
#pragma warning disable CS0618
				// A CL license with expired evaluation status and feature 1 is handled as a
				// permanent license (AboutString marks feature 1 as the no-expiration-date
				// feature). Its DateExpires is compared with the build's release date.
				if (cl.Status == LicenseStatus.EvaluationExpired && cl.IsFeaturePresentEx(1))
				{
#pragma warning restore CS0618
					// Stores the CL code in the registry so it can be read outside this class.
					DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
					// A permanent license covers builds released before its DateExpires. For a
					// newer build, DemoDateExpired is set, and the PP and CL paths later end in
					// ExpiredPermanentLicenseMessage instead of the normal expiry dialog.
					if (cl.DateExpires > dtReleaseDate)
					{
						bLicensed = true;
						return true;
					}
					DemoDateExpired = true;
				}
			}

			if (pp.Load())
			{
				// A PP license file loaded; record its ID and mark that the result now depends on
				// the PP path (loaded_old_pp_license).
				DMUtil.RegPut("LicenseIdPP", pp.LicenseID.ToString());
				loaded_old_pp_license = true;
				// Age of the license file's signature in days, compared with iRefreshFrequency and
				// iRefreshRequired.
				double days = DateTime.UtcNow.Subtract(pp.SignatureDate).TotalDays;
				bool bDoValidate = true;

				//if we are in the refresh range, refresh the license
				if ((days > iRefreshFrequency) || (DateTime.Today > pp.EffectiveEndDate))
				{
					// Validation is skipped until a refresh succeeds or the server-unreachable
					// grace branch below allows it.
					bDoValidate = false;
					WebServiceHelper helper = new WebServiceHelper();
					XmlLicenseFileService licenseFileService = helper.CreateXmlLicenseFileServiceObject();
					if (licenseFileService != null)
					{
						string sLicenseFile = "";
						// RefreshLicense fills sLicenseFile with the new file contents, and Save
						// writes it to disk. A failed save is reported, but validation still
						// continues.
						if (pp.RefreshLicense(licenseFileService, ref sLicenseFile))
						{
							bDoValidate = true;
							if (!pp.Save(sLicenseFile))
							{
								DMUtil.EmailDiagnosticTaskDialog(sProgramName
									, "Error Saving License File"
									, "Error saving license file.\n\nThe software will continue to work, but this error could cause problems in the future." + pp.GetError()
									, "Error Saving PP License File"
									, "There was an error saving my PP license file." + pp.GetError());
							}

							//check if still expired
							if (DateTime.Today > pp.EffectiveEndDate)
							{
								// After a refresh the license is still past its end date, so it is
								// reloaded. A failed load either switches to the safety license
								// (when there is a load error) or treats the machine as having no
								// license.
								if (!pp.Load())
								{
									bDoValidate = false;
									if (pp.LastError != null)
									{
										loaded_old_pp_license = true;
										bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error loading license." + pp.GetError(), "Loading Error" + pp.GetError());
									}
									else
									{
										//No valid pp license file and no license file to fall back on
										loaded_old_pp_license = false;
										if (!cl.Load())
										{
											//No pp license file or CL license file found
											//The software has never been used before and we do not know what the activation info is and need to ask for it

											if (cl.LicenseCode == null)
											{
												sError = "DEMO";
												IsDemo = true;
												LogDemo();
												return false;
											}

											//A dialog must be shown to ask the user for a new license ID and update our license file
											bDoDialog = true;
										}
									}
								}
							}
						}
						else
						{
							// The server was reached but refused or failed the refresh; use the
							// safety license and suppress the license dialog.
							bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error refreshing your license." + pp.GetError(), "Refresh Error" + pp.GetError());
							bDoDialog = false;
						}
					}
					else if (days > iRefreshRequired)
					{
						// The service object could not be created and the file is older than
						// iRefreshRequired days, so the safety license decides.
						bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error connecting to license server." + pp.GetError(), "Connection Error" + pp.GetError());
						bDoDialog = false;
					}
					else
					{
						// Still inside the 14-day window: warn with the whole days left and
						// validate the file that is already loaded.
						int iRemainingDays = (int)(iRefreshRequired - days);
						DMUtil.EmailDiagnosticTaskDialog(sProgramName
							, "Error Connecting to License Server"
							, "If this error is not resolved in the next " + iRemainingDays.ToString() + " days, the software will stop working." + pp.GetError()
							, "Error Connecting to License Server"
							, "There was an error connecting to the license server." + pp.GetError());
						bDoValidate = true;
						bDoDialog = false;
					}
				}

				if (bDoValidate)
				{
					// Validation checks the loaded PP license; on failure, pp.LastError decides
					// which branch below handles it.
					if (pp.Validate(false))
					{
						//This is where the customer can be either floating or not floating.
						if (pp.IsFloating())
						{
							WebServiceHelper helper = new WebServiceHelper();
							XmlNetworkFloatingService floatingService = helper.CreateXmlNetworkFloatingServiceObject();

							string sPollLoadCertError = "";
							// A certificate file left by an earlier run is loaded (last argument
							// true) and polled to reuse the seat already held before a new one is
							// opened.
							if (System.IO.File.Exists(pp.sAppDataFloatingLicense))
							{
								session = new NetworkSession(ProtectionPLUSLicense.key, true, true
									, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new NicIdentifierAlgorithm(), new ComputerNameIdentifierAlgorithm(), new HardDiskVolumeSerialIdentifierAlgorithm() })
									, pp.sAppDataFloatingLicense, true);

								if (!session.PollSession(floatingService))
								{
									//Certain errors, we wait a little bit and try again
									if (session.LastError.ErrorNumber == 9102 // WebServiceError.TransactionFailed
										&& session.LastError.ExtendedErrorNumber == 5000) // WebServiceExtendedError.GenericError
									{
										System.Threading.Thread.Sleep(5000);

										if (!session.PollSession(floatingService))
										{
											sPollLoadCertError = pp.GetError(session.LastError);
											session = null;
										}
									}
									else
									{
										sPollLoadCertError = pp.GetError(session.LastError);
										session = null;
									}
								}
							}
							else
							{
								// With no certificate file, any session kept in memory is closed
								// and cleared before a new session is created.
								CloseNetworkSession(sProgramName, false);
							}

							bool bOpenSuccess = true;
							if (session == null)
							{
								// New session (last argument false), opened with the license ID,
								// the activation password and a "user, machine" name that
								// identifies the seat holder.
								session = new NetworkSession(ProtectionPLUSLicense.key, true, true
									, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new NicIdentifierAlgorithm(), new ComputerNameIdentifierAlgorithm(), new HardDiskVolumeSerialIdentifierAlgorithm() })
									, pp.sAppDataFloatingLicense, false);

								if (!session.OpenSession(pp.LicenseID, pp.ActivationPassword
									, Environment.UserName + ", " + Environment.MachineName, floatingService))
								{
									bOpenSuccess = false;
									if (session.LastError.ErrorNumber == 9102 // WebServiceError.TransactionFailed
										&& session.LastError.ExtendedErrorNumber == 5000) // WebServiceExtendedError.GenericError
									{
										// Same single 5-second retry rule as for polling, applied
										// to OpenSession.
										System.Threading.Thread.Sleep(5000);
										bOpenSuccess = session.OpenSession(pp.LicenseID, pp.ActivationPassword
											, Environment.UserName + ", " + Environment.MachineName, floatingService);
									}
								}
							}

							bool bPollSuccess = false;
							bool bValidateSuccess = false;
							string sError1 = "";
							// An opened session must also be polled and then validated; each
							// step's result is kept for the diagnostic text in the last branch
							// below.
							if (session != null && bOpenSuccess)
							{
								bPollSuccess = session.PollSession(floatingService);
								if (bPollSuccess)
								{
									bValidateSuccess = ValidateNetworkSession(sProgramName, out sError1);
								}
								else if (session.LastError.ErrorNumber == 9102 // WebServiceError.TransactionFailed
									&& session.LastError.ExtendedErrorNumber == 5000) // WebServiceExtendedError.GenericError
								{
									System.Threading.Thread.Sleep(5000);
									bPollSuccess = session.PollSession(floatingService);
									if (bPollSuccess)
									{
										bValidateSuccess = ValidateNetworkSession(sProgramName, out sError1);
									}
								}
							}

							// Every step succeeded. The certificate is saved for the next run, and
							// SetFallbackLicense refreshes the CL safety license so a later server
							// failure can fall back to it.
							if (session != null && bOpenSuccess && bPollSuccess && bValidateSuccess)
							{
								//SUCCESS CONNECTING TO PROTECTION PLUS WEBSERVER
								pp.SaveCertificate(session);
								SetFallbackLicense(sProgramName);
								bFloating = true;
								bUsingSafety = true;
								loaded_old_pp_license = true;
							}
							else if (session == null)
							{
								bFloating = false;
								bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error getting floating license session.", "Floating License Session Error");
								bDoDialog = false;
							}
							else if (session.LastError.ErrorNumber == 9102 // WebServiceError.TransactionFailed
								  && session.LastError.ExtendedErrorNumber == 5019) // WebServiceExtendedError.ExpiredToken
							{
								if (!DemoDateExpired)
								{
									double daysExpired = System.DateTime.Today.Subtract(pp.EffectiveEndDate).TotalDays;
									string sIgnoreText = "";
									int iIgnoreValue = 3;
									if (daysExpired < iExpirationLongGracePeriod)
									{
										sIgnoreText = "Ignore and continue working";
										iIgnoreValue = 4;
									}
									else
									{
										sError = "DEMO";
										IsDemo = true;
										LogDemo();
										return false;
									}

									int iRetTask = DMUtil.DoTaskDialog(sProgramName
										, "Your license expired on " + pp.EffectiveEndDate.ToShortDateString()
										, "You can renew your license on our website or by calling us." +
										"\n\nIf you are seeing this message in error, use the \"Enter license ID\" button and enter your license information again. This solution will often fix the problem." +
										"\n\nIf that does not work, press the \"Ask for help\" button for assistance with this error.\n\nLicense ID: " + pp.LicenseID.ToString() + " (Error 1)" +
										"\n\nPhone number: 555-555-0100 x1"
										, "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", sIgnoreText, iIgnoreValue);
									// The code treats 1 as the first button. After a new
									// activation, Check runs again recursively and its result is
									// returned.
									if (iRetTask == 1)
									{
										Activate(sProgramName);
										return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
									}
									else if (iRetTask == 2)
									{
										BrowseToBuyNowPage(sProgramName);
									}
									else if (iRetTask == 3)
									{
										DMUtil.EmailTaskDialog("License has expired."
											, ""
											, "Expired " + sProgramName + " License"
											, "My " + sProgramName + " license has expired. Can you please help me renew it?\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\nExpiration Error Code 1" +
											"\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
									}

									if (daysExpired < iExpirationShortGracePeriod)
									{
										bLicensed = true;
										return true;
									}

									return true;
								}

								// A permanent CL license that does not cover this build takes
								// priority over the floating expiry dialog.
								return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 1", out sError);
							}
							else if (session.LastError.ErrorNumber == 9102 // WebServiceError.TransactionFailed
								&& session.LastError.ExtendedErrorNumber == 5028) // WebServiceExtendedError.NoSeatsLeft
							{
								// sPollLoadCertError is non-empty only when a certificate file
								// existed and polling it failed. In that case the user chooses
								// whether to run without a free seat; otherwise a diagnostic
								// dialog is shown and the software continues.
								if (sPollLoadCertError != "")
								{
									int iRetTask = DMUtil.DoTaskDialog(sProgramName
									, "No Floating Licenses Remaining"
									, "All your floating licenses are in use."
									, "Use the software anyway. A note will be made that you need more licenses."
									, "Do not use the software."
									, 2);

									if (iRetTask == 1)
									{
										// The session is opened again and validated, but those
										// results are ignored. The license counts as floating, and
										// dtRecheckFloating makes the quick path skip polling for
										// the next 300 seconds.
										if (session.OpenSession(pp.LicenseID, pp.ActivationPassword
											, Environment.UserName + ", " + Environment.MachineName, floatingService))
										{
											ValidateNetworkSession(sProgramName);
										}
										bFloating = true;
										bUsingSafety = true;
										bDoDialog = false;
										dtRecheckFloating = DateTime.UtcNow;
									}
									if (iRetTask == 2)
									{
										bUsingSafety = false;
										bDoDialog = false;
										// "Do not use the software" gives "QUIT" to the caller.
										sError = "QUIT";
										return false;
									}
								}
								else
								{
									DMUtil.EmailDiagnosticTaskDialog(sProgramName
									, "No Floating Licenses Remaining"
									, "The server is reporting that all your floating licenses are in use, though it appears it might be confused about that."
									, "No Floating Licenses Remaining"
									, "The server reported that all floating licenses are in use." +
									"\n\nPollSession failed when reading in existing certificate file." +
									"\n\nIt is possible the PollSession error is causing the license count to be reported incorrectly." +
									"\n\nLoad certificate error:" +
									sPollLoadCertError);

									if (session.OpenSession(pp.LicenseID, pp.ActivationPassword
										, Environment.UserName + ", " + Environment.MachineName, floatingService))
									{
										ValidateNetworkSession(sProgramName);
									}
									bFloating = true;
									bUsingSafety = true;
									bDoDialog = false;
									dtRecheckFloating = DateTime.UtcNow;
								}
							}
							else if (session.LastError.ErrorNumber == 9101
								&& session.LastError.ToString().Contains("dorlera.softwarekey.com"))
							{
								string sRemoteError = pp.GetError(session.LastError);
								CloseNetworkSession(sProgramName, false);
								bFloating = false;
								bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error connecting to floating license server.", "Remote Connection Error" + sRemoteError);
								session = null;
								bDoDialog = false;
							}
							else
							{
								//SOFTWAREKEY ERROR CONNECTING TO PROTECTION PLUS WEBSERVER
								string sOpen = "\n\nOpened: ";
								string sPoll = "\nPolled: ";
								string sValidate = "\nValidated: ";

								if (bOpenSuccess)
									sOpen = sOpen + "Success";
								else
									sOpen = sOpen + "Failed";

								if (bPollSuccess)
									sPoll = sPoll + "Success";
								else
									sPoll = sPoll + "Failed";

								if (bValidateSuccess)
									sValidate = sValidate + "Success";
								else
									sValidate = sValidate + "Failed";

								sError = "";
								string sDetail = "";
								if (session != null && session.LastError != null)
								{
									sError = pp.GetError(session.LastError);

									//Error number 5000 is "Generic failure." error.
									if (session.LastError.ExtendedErrorNumber == 5000 && pp != null)
									{
										sDetail += "\n\nEncryption Key ID: " + pp.EncryptionKeyID;
									}
								}

								// The session is released before falling back, so no seat stays
								// allocated to this machine.
								CloseNetworkSession(sProgramName, false);

								bFloating = false;
								if (!bValidateSuccess)
								{
									// sError1 is the validation text from ValidateNetworkSession
									// and is put in front of the session's last error.
									if (sError != "")
									{
										sError = "\n\nValidation Error:\n" + sError1 + sError;
									}
									else
									{
										sError = "\n\nValidation Error:\n" + sError1;
									}
								}

								bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error opening floating license session."
									, "Opening Floating License Session Error" + sError + sDetail + sOpen + sPoll + sValidate);

								bDoDialog = false;
							}
						}
						else
						{
							//NOT FLOATING
							SetFallbackLicense(sProgramName);
							bFloating = false;
							bUsingSafety = true;
							loaded_old_pp_license = true;
						}
					}
					else
					{
						//Did not validate
						if (DemoDateExpired)
						{
							// The PP license failed validation and the CL permanent license does
							// not cover this build.
							return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 2", out sError);
						}
						else if(pp.LastError.ErrorNumber == 9203)
						{
							//Permanent license has expired.
							double daysExpired = System.DateTime.Today.Subtract(pp.EffectiveEndDate).TotalDays;
							string sIgnoreText = "";
							int iIgnoreValue = 3;
							if (daysExpired < iExpirationLongGracePeriod)
							{
								sIgnoreText = "Ignore and continue working";
								iIgnoreValue = 4;
							}
							else
							{
								sError = "DEMO";
								IsDemo = true;
								LogDemo();
								return false;
							}

							int iRetTask = DMUtil.DoTaskDialog(sProgramName
								, "Your license expired on " + pp.EffectiveEndDate.ToShortDateString()
								, "You can renew your license on our website or by calling us." +
								"\n\nIf you are seeing this message in error, use the \"Enter license ID\" button and enter your license information again. This solution will often fix the problem." +
								"\n\nIf that does not work, press the \"Ask for help\" button for assistance with this error.\n\nLicense ID: " + pp.LicenseID.ToString() + " (Error 2)" +
								"\n\nPhone number: 555-555-0100 x1"
								, "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", sIgnoreText, iIgnoreValue);
							if (iRetTask == 1)
							{
								Activate(sProgramName);
								return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
							}
							else if (iRetTask == 2)
							{
								BrowseToBuyNowPage(sProgramName);
							}
							else if (iRetTask == 3)
							{
								DMUtil.EmailTaskDialog("License has expired."
									, ""
									, "Expired " + sProgramName + " License"
									, "My " + sProgramName + " license has expired. Can you please help me renew it?\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\nExpiration Error Code 2" +
									"\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
							}

							if (daysExpired < iExpirationShortGracePeriod)
							{
								bLicensed = true;
								return true;
							}

							return true;
						}
						else if (pp.LastError.ErrorNumber == 9400)
						{
							//9400 is a system identifier not found error
							int iRetTask = DMUtil.DoTaskDialog(sProgramName
								, "License Error"
								, "Your system configuration has changed. You need to license this computer again.\n\nDo you have your license ID and password handy?\n\n"
								+ "If yes, press the \"Enter license ID\" button to enter your license information.\n\nIf no, press the \"Ask for help\" button to request that we send them to you."
								, "Enter license ID", "Ask for help", "Ignore and continue working", 3);
							if (iRetTask == 1)
							{
								Activate(sProgramName);
								return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
							}
							else if (iRetTask == 2)
							{
								DMUtil.EmailTaskDialog(sProgramName
									, "System Configuration has Changed"
									, ""
									, "System Configuration has Changed"
									, "My system configuration has changed. I need my license ID and password sent to me.\n\nLicense ID: " + pp.LicenseID.ToString() +
									pp.GetError());
								bDoDialog = false;
							}
							else
							{
								bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error validating license." + pp.GetError(), "Validation Error" + pp.GetError());
								bDoDialog = false;
							}
						}
						else
						{
							// Any other validation error is handled by the safety license.
							bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error validating license." + pp.GetError(), "Validation Error" + pp.GetError());
							bDoDialog = false;
						}
					}
				}
			}
			else
			{
				//Could not load license. No license is installed.
				if (pp.LastError != null)
				{
					//Certain errors could produce something that looks like a non-existent license
					loaded_old_pp_license = true;
					bUsingSafety = UseFallbackLicense(sProgramName, dtReleaseDate, "Error loading license." + pp.GetError(), "Loading Error" + pp.GetError());
				}
				else
				{
					//No valid pp license file and no license file to fall back on
					loaded_old_pp_license = false;
					// When neither a PP file nor a CL license loads, a missing CL code means demo
					// mode, and an existing code means the license dialog is shown.
					if (!cl.Load())
					{
						//No pp license file or CL license file found
						//The software has never been used before and we do not know what the activation info is and need to ask for it
						if (cl.LicenseCode == null)
						{
							sError = "DEMO";
							IsDemo = true;
							LogDemo();
							return false;
						}

						//A dialog must be shown to ask the user for a new license ID and update our license file
						bDoDialog = true;
					}
				}
			}

			if (bDoDialog)
			{
				// The license dialog is modal inside the host application and is disposed right
				// away. Cancel gives "QUIT"; any other result re-runs Check with bDoDialog false.
				LicenseForm dialog = new LicenseForm(sProgramName, dtReleaseDate);
				DialogResult dr = Application.ShowModalDialog(dialog);
				dialog.Dispose();

				if (dr == DialogResult.Cancel)
				{
					sError = "QUIT";
					return false;
				}

				return Check(false, sProgramName, dtReleaseDate, out sError);
			}
			else if (loaded_old_pp_license)
			{
				// With a PP file present, the result is whatever the PP, floating or safety path
				// decided, and it is cached in bLicensed.
				bLicensed = bUsingSafety;
				return bUsingSafety;
			}
			else if (cl.Status == LicenseStatus.Valid)
			{
				// With no PP file, a valid CL license (trial or safety) licenses the program.
				DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
				bLicensed = true;
				return true;
			}
			else
			{
				//The user must have been using the demo license because we could not load it.
				if ((int)cl.Status == 0x80)
				{
					//Don't show the expired permanent license message for demo renewals
					if (sProgramName != "Photometrics")
					{
						return TaskDialog_ExpiredDemo(sProgramName, dtReleaseDate);
					}
					else
					{
						int iRetTask = DMUtil.DoTaskDialog(sProgramName
							, "Your 30 day license has expired."
							, "You can renew your license on our website or by calling us.\n\nIf you are seeing this message in error, contact us and we will help you get the correct license installed.\n\nPhone number: 555-555-0100 x1"
							, "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", "Ignore and work in evaluation mode", 4);
						if (iRetTask == 1)
						{
							Activate(sProgramName);
							return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
						}
						else if (iRetTask == 2)
						{
							DMUtil.Browse("https://www.dorleraphotometrics.example/buy-now/");
						}
						else if (iRetTask == 3)
						{
							DMUtil.EmailTaskDialog(sProgramName
								, "License has expired."
								, ""
								, "Expired 30-day " + sProgramName + " License"
								, "My " + sProgramName + " license has expired. Can you please help me renew it?"
							);
						}

						sError = "30DAYEXPIRED";
						return false;
					}
				}
				else if (cl.Status == LicenseStatus.EvaluationExpired)
				{
					if (!DemoDateExpired)
					{
						double days = System.DateTime.Today.Subtract(cl.DateExpires).TotalDays;
						string sIgnoreText = "";
						if (days < iExpirationLongGracePeriod)
						{
							sIgnoreText = "Ignore and continue working";
						}
						else
						{
							sError = "DEMO";
							IsDemo = true;
							LogDemo();
							return false;
						}

						string sPPExtra = "";
						// Only IDs and dates that look set are added: a non-zero PP ID and years
						// after 2000, so empty dates are left out of the message.
						if (pp.LicenseID != 0)
						{
							sPPExtra = "\n\nPP License ID: " + pp.LicenseID.ToString();
						}
						if (pp.EffectiveEndDate.Year > 2000)
						{
							sPPExtra = sPPExtra + " (" + pp.EffectiveEndDate.ToString("d") + ")";
						}

						string sCLExtra = "";
						if (cl.DateExpires.Year > 2000)
						{
							sCLExtra = " (" + cl.DateExpires.ToString("d") + ")";
						}

						int iRetTask = DMUtil.DoTaskDialog(sProgramName
							, "Your license expired on " + cl.DateExpires.ToShortDateString()
							, "You can renew your license on our website or by calling us.\n\nIf you are seeing this message in error, contact us and we will help you get the correct license installed." + sPPExtra + "\n\nCL License ID: " + cl.LicenseCode + sCLExtra +
							"\n\nPhone number: 555-555-0100 x1"
							, "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", sIgnoreText, 4);
						if (iRetTask == 1)
						{
							Activate(sProgramName);
							return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
						}
						else if (iRetTask == 2)
						{
							BrowseToBuyNowPage(sProgramName);
						}
						else if (iRetTask == 3)
						{
							DMUtil.EmailTaskDialog("License has expired."
								, ""
								, "Expired " + sProgramName + " License"
								, "My " + sProgramName + " license has expired. Can you please help me renew it?\n\nPP License ID: " + pp.LicenseID.ToString() + "\nPP Expiration Date: " + pp.EffectiveEndDate.ToString("d") +
								"\n\nCL License ID: " + cl.LicenseCode + "\nCL Expiration Date: " + cl.DateExpires.ToString("d"));
						}

						// Same grace rule: under iExpirationShortGracePeriod days the result is
						// cached; otherwise Check returns true for this call only.
						if (days < iExpirationShortGracePeriod)
						{
							bLicensed = true;
							return true;
						}

						return true;
					}
					else
					{
						return ExpiredPermanentLicenseMessage(bDoDialog, sProgramName, dtReleaseDate, "Check 3", out sError);
					}
				}
				else if (cl.Status != LicenseStatus.Valid)
				{
					// Any other invalid CL status shows its status name, except an invalid
					// signature, which gets a plain message with no diagnostics.
					string sText = "Your license ID needs to be updated";
					string sDiag = "License Error: " + cl.Status.ToString();
					if (cl.Status == LicenseStatus.InvalidSignature)
					{
						sText = "Your license ID is not valid.";
						sDiag = "";
					}
					int iRetTask = DMUtil.DoTaskDialog(sProgramName, sText, sDiag,
						"Enter new license ID", "Ignore and continue working", 2);

					if (iRetTask == 1)
					{
						Activate(sProgramName);
						return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
					}

					// Choosing to ignore leaves the program unlicensed for this call.
					bLicensed = false;
					return false;
				}
			}

			return false;
		}

		private static void LogDemo()
		{
			// The demo analytics flag is set on every demo result. The registry flag "demo" makes
			// sure "Trial Activated" is tracked only once per machine.
			DMAnalytics.SetDemoProperty(true);
			if (!DMUtil.RegGetBool("demo"))
			{
				DMAnalytics.Track("Trial Activated");
				DMUtil.RegPut("demo", true);
			}
		}

		/// <summary>
		/// Shown when a permanent CL license ends before this build's release date. It returns
		/// false unless the user enters a new ID, in which case Check is run again. sBodyText tags
		/// which caller raised it in the support email.
		/// </summary>
		private static bool ExpiredPermanentLicenseMessage(bool bDoDialog, string sProgramName, DateTime dtReleaseDate, string sBodyText, out string sError)
		{
			sError = "";

			int iRetTask = DMUtil.DoTaskDialog(sProgramName, "Expired Permanent License"
				, "You are not licensed to use this version of DorleRa " + sProgramName + ".\n\n" +
					"Reinstall an older version of DorleRa " + sProgramName + ", or contact DorleRa Software to obtain a new license." +
					"\n\n1-555-555-0100 x2\nsupport@dorlera.example"
				, "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", 3);
			if (iRetTask == 1)
			{
				Activate(sProgramName);
				return Check(bDoDialog, sProgramName, dtReleaseDate, out sError);
			}
			else if (iRetTask == 2)
			{
				BrowseToBuyNowPage(sProgramName);
			}
			else if (iRetTask == 3)
			{
				DMUtil.EmailTaskDialog(sProgramName, "Expired Permanent License"
					, "Contact us and we can help you get this error resolved."
					, sProgramName + ": Expired Permanent License", "Expired permanent license.\nLicense ID: " + cl.LicenseCode +
					"\nLicense Expiration Date: " + cl.DateExpires.ToShortDateString() + "\nSoftware Release Date: " + dtReleaseDate.ToShortDateString() +
					"\n" + sBodyText);
			}

			return false;
		}

		public static void BrowseToBuyNowPage(string sProgramName)
		{
			// An unknown program name opens nothing.
			if (sProgramName == "Electrical")
				DMUtil.Browse("https://www.dorlera.example/products/electrical/index.html");
			else if (sProgramName == "Electrical RT")
				DMUtil.Browse("https://www.dorlera.example/revit/index.html");
			else if (sProgramName == "HVAC")
				DMUtil.Browse("https://www.dorlera.example/products/hvac/index.html");
			else if (sProgramName == "Plumbing")
				DMUtil.Browse("https://www.dorlera.example/products/hvac/index.html");
			else if (sProgramName == "Photometrics")
				DMUtil.Browse("http://www.dorleraphotometrics.example/buy-now/");
		}

		public static void Remove()
		{
			//"Clear" or "Remove" the CL license
			//This resets the Crypto License installation date
			cl.ResetEvaluationInfo();
			// The reset and remove pair runs twice; the existing comments give the purpose of each
			// pass.
			cl.Remove();

			//Also removing lock information
			cl.ResetEvaluationInfo();
			cl.Remove();

			//Clear the PP license. Load() must have already been called to have a pp.
			pp.Clear();

			//After removing, there are no valid licenses, so forget any previous states and
			//reset the check.
			pp = null;
			// With pp null and bLicensed false, the next Check recreates pp through CreateLicense
			// and checks from scratch.
			bLicensed = false;
		}

		public static void CloseNetworkSession(string sProgramName, bool bDisplayError)
		{
			// When no session is in memory, the objects are loaded and the session is rebuilt from
			// the certificate file, so the server seat can still be released.
			if (session == null)
			{
				//Creates pp and cl if they are null
				//Will not create new objects if they already exist
				Load(sProgramName);

				//Gives me a chance to load the session
				if (System.IO.File.Exists(pp.sAppDataFloatingLicense))
				{
					session = new NetworkSession(ProtectionPLUSLicense.key, true, true
						, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new NicIdentifierAlgorithm(), new ComputerNameIdentifierAlgorithm(), new HardDiskVolumeSerialIdentifierAlgorithm() })
						, pp.sAppDataFloatingLicense, true);
				}
			}

			if (session != null)
			{
				WebServiceHelper helper = new WebServiceHelper();
				XmlNetworkFloatingService floatingService = helper.CreateXmlNetworkFloatingServiceObject();

				// A failed close is shown only when the caller asked for errors and the license is
				// floating. In every case the local session data is cleared and the field set to
				// null.
				if (!session.CloseSession(floatingService))
				{
					if (bDisplayError && bFloating)
					{
						MessageBox.Show("Error closing session.\n\n" + session.LastError.ToString(), "DorleRa " + sProgramName);
					}
				}

				session.ClearSession();
				session = null;
			}
		}

		/// <summary>
		/// Convenience overload that drops the error text. It relies on the static session being
		/// non-null.
		/// </summary>
		private static bool ValidateNetworkSession(string sProgramName)
		{
			string sError;
			return ValidateNetworkSession(sProgramName, out sError);
		}
		private static bool ValidateNetworkSession(string sProgramName, out string sError)
		{
			sError = "";
			// Validates the session held in the static field; the two null arguments are passed as
			// they stand.
			NetworkSessionValidation rtValidate = new NetworkSessionValidation(session, null, null);
			if (rtValidate.Validate())
			{
				NetworkSessionValidated = true;
				NetworkSessionFails = 0;
				return true;
			}

			//If we were successfully able to validate, and then suddenly some error appears, let a few failings pass
			if (NetworkSessionValidated)
			{
				// After an earlier success, failures are forgiven: failures 1 to 4 return true.
				// The fifth resets both counters and is reported as a failure, and the next
				// failure is reported at once.
				if (NetworkSessionFails < 4)
				{
					NetworkSessionFails++;
					return true;
				}
				else
				{
					NetworkSessionFails = 0;
					NetworkSessionValidated = false;
				}
			}

			// Builds the diagnostic text. No LastError gives "Unknown error."; an ErrorNumber of 0
			// leaves sError empty. Certificate dates are added for the date error 9301, and the PP
			// end date for 9203.
			if (rtValidate.LastError == null)
			{
				sError = "Unknown error.";
			}
			else if (rtValidate.LastError.ErrorNumber != 0)
			{
				sError = "Error Code " + rtValidate.LastError.ErrorNumber;
				sError = sError + "\n" + rtValidate.LastError.ToString();
				sError = sError + "\nSession ID: " + session.Certificate.SessionID;
				if (rtValidate.LastError.ErrorNumber == 9301) // SystemValidationError.DateTime
				{
					sError = sError + "\nCurrent System Date: " + System.DateTime.UtcNow.ToString();
					sError = sError + "\nAllocated Date: " + session.Certificate.AllocatedDate.ToString();
					sError = sError + "\nAllocated Until Date: " + session.Certificate.AllocatedUntilDate.ToString();
					sError = sError + "\nLast Poll Date: " + session.Certificate.LastPollDate.ToString();
				}
				else if (rtValidate.LastError.ErrorNumber == 9203) // SystemValidationError.License
				{
					sError = sError + "\nYour license expired on " + pp.EffectiveEndDate.ToShortDateString() + ".";
				}
				sError = sError + "\n\nExtended Error Code " + rtValidate.LastError.ExtendedErrorNumber;

				// Exception messages up to two levels deep are added, and missing levels are
				// written as "NULL".
				if (rtValidate.LastError.ErrorException != null)
				{
					sError = sError + "\n\nException: " + rtValidate.LastError.ErrorException.Message;
					if (rtValidate.LastError.ErrorException.InnerException != null)
					{
						sError = sError + "\n\nInner Exception: " + rtValidate.LastError.ErrorException.InnerException.Message;
						if (rtValidate.LastError.ErrorException.InnerException.InnerException != null)
						{
							sError = sError + "\n\nInner Inner Exception: " + rtValidate.LastError.ErrorException.InnerException.InnerException.Message;
						}
						else
						{
							sError = sError + "\n\nInner Inner Exception: NULL";
						}
					}
					else
					{
						sError = sError + "\n\nInner Exception: NULL";
					}
				}
				else
				{
					sError = sError + "\n\nException: NULL";
				}
			}

			return false;
		}

		public static bool TaskDialog_ExpiredDemo(string sProgramName, DateTime dtReleaseDate)
		{
			// The code treats 1 as "Enter new license ID" (activate and re-check) and 2 as the
			// extension request email. Every other answer, including "Ignore", returns false.
			int iRetTask = DMUtil.DoTaskDialog(sProgramName
				, "Your 30 day trial license has expired."
				, "If you would like to extend it, contact us directly.\n\nWe know 30 days is often not enough time and are happy to extend your trial.\n\nPhone number: 555-555-0100 x1"
				, "Enter new license ID", "Send an email to support@dorlera.example", "Ignore and continue working", 3);
			if (iRetTask == 1)
			{
				Activate(sProgramName);
				return Check(false, sProgramName, dtReleaseDate);
			}
			else if (iRetTask == 2)
			{
				DMUtil.EmailTaskDialog("Trial license has expired."
					, ""
					, "Expired DorleRa " + sProgramName + " Trial"
					, "My trial of DorleRa " + sProgramName + " has expired. I need a little more time to evaluate the software. Can you send me an extension?" +
					"\n\n<Please provide a little more information about your use here. Have you used it on any projects? Are you having any trouble with the add-in?>"
				);
			}

			return false;
		}

		public static void SetFallbackLicense(string sProgramName)
		{
			// A permanent CL license (feature 1) is never replaced by a safety code.
			cl.Load();
			if (cl.IsFeaturePresentEx(1))
			{
				//once we have a permanent license, don't downgrade ever
				return;
			}

			// The old CL license is removed, the program's safety code is set, and its evaluation
			// information is reset before saving. Because Check calls this after each successful
			// validation, the safety period starts again every time the real license validates.
			cl.Remove();

			if (sProgramName == "Electrical")
			{
				cl.LicenseCode = "<FALLBACK_LICENSE_CODE_ELECTRICAL>";
			}
			else if (sProgramName == "Electrical RT")
			{
				cl.LicenseCode = "<FALLBACK_LICENSE_CODE_ELECTRICAL_RT>";
			}
			else if (sProgramName == "HVAC")
			{
				cl.LicenseCode = "<FALLBACK_LICENSE_CODE_HVAC>";
			}
			else if (sProgramName == "Plumbing")
			{
				cl.LicenseCode = "<FALLBACK_LICENSE_CODE_PLUMBING>";
			}
			else if (sProgramName == "Photometrics")
			{
				cl.LicenseCode = "<FALLBACK_LICENSE_CODE_PHOTOMETRICS>";
			}

			cl.ResetEvaluationInfo();

			cl.Save();
		}

		public static bool UseFallbackLicense(string sProgramName, DateTime dtReleaseDate, string sDisplayError, string sEmailError)
		{
			//short term fix for handling permanent licenses and refresh issues.
			cl.Load();
#pragma warning disable CS0618
			if (cl.Status == LicenseStatus.EvaluationExpired && cl.IsFeaturePresentEx(1))
			{
#pragma warning restore CS0618
				if (cl.DateExpires > dtReleaseDate)
				{
					bLicensed = true;
					return true;
				}
				else
				{
					//Permanent license has expired.
					string sError;
					return ExpiredPermanentLicenseMessage(true, sProgramName, dtReleaseDate, "UseFallbackLicense", out sError);
				}
			}

			//Fallback licenses expire after 30 days.
			if (cl.Status == LicenseStatus.Valid)
			{
				//using safety
				bUsingSafety = true;
				sSafetyLicenseReason = sDisplayError;

				// A safety license with unique-usage days runs silently while 8 or more days
				// remain. Example: 8 days pass with no dialog; 7 shows "It will work for 7 more
				// days".
				if (cl.HasMaxUniqueUsageDays)
				{
					if (cl.RemainingUniqueUsageDays >= 8)
					{
						//No need to show a message for silent failures
						return true;
					}
					else
					{
						if (DMUtil.DoTaskDialog(sProgramName
							, "License Error"
							, sDisplayError + "\n\nSafety license in use.\n\nIt will work for " + cl.RemainingUniqueUsageDays + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") +
							".\n\nPress the \"Ask for help\" button before the number of days reaches 0."
							, "Ask for help", "Ignore and continue working", 2
							) == 1
						   )
						{
							DMUtil.EmailTaskDialog("Safety license is in use."
								, ""
								, sProgramName + " License Error"
								, "License Error", "Safety license in use.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError
							);
						}
					}
				}
				else if (cl.HasDateExpires)
				{
					if (DMUtil.DoTaskDialog(sProgramName
						, "License Error"
						, sDisplayError + "\nSafety license in use.\n\nIt expires on " + cl.DateExpires.ToShortDateString(), "Ask for help", "Ignore and continue working", 2
						) == 1
					   )
					{
						DMUtil.EmailTaskDialog("Safety license is in use."
							, ""
							, sProgramName + " License Error"
							, "License Error", "Safety license in use.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError
						);
					}
				}
				else
				{
					if (DMUtil.DoTaskDialog(sProgramName
						, "License Error"
						, sDisplayError + "\nYour safety license is not properly configured.\n\nPress the \"Ask for help\" button for assistance with this error.", "Ask for help", "Ignore and continue working", 2
						) == 1
					   )
					{
						DMUtil.EmailTaskDialog("Safety license is not configured properly."
							, ""
							, sProgramName + " License Error"
							, "License Error", "Safety license in use.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError
						);
					}
				}

				return true;
			}

			// The CL status is not valid, so the safety license is treated as expired and the
			// caller gets false.
			DMUtil.EmailDiagnosticTaskDialog(sProgramName
				, "Safety License Has Expired"
				, "Your safety license has expired.\n\nPress the \"Ask for help\" button for assistance with this error.\n\nWe are available M-F, 9am to 5pm Eastern time.\n\n1-555-555-0100 x2\nsupport@dorlera.example"
				, "Safety License Has Expired", "Expired safety license.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError);

			return false;
		}

		//CREATE OBJECT MEMBER VARIABLE
		private static void CreateLicense(string sProgramName)
		{
			// Runs only once per process: each program name selects its validation key, and the CL
			// license is stored in the registry. An unknown name leaves ValidationKey unset.
			if (cl == null)
			{
				cl = new CryptoLicense();
				//Never changes for a platform, even between programs on the same platform
				if (sProgramName == "Electrical")
				{
					cl.ValidationKey = "<VALIDATION_KEY_ELECTRICAL>";
				}
				else if (sProgramName == "Electrical RT")
				{
					cl.ValidationKey = "<VALIDATION_KEY_ELECTRICAL_RT>";
				}
				else if (sProgramName == "HVAC")
				{
					cl.ValidationKey = "<VALIDATION_KEY_HVAC>";
				}
				else if (sProgramName == "Plumbing")
				{
					cl.ValidationKey = "<VALIDATION_KEY_PLUMBING>";
				}
				else if (sProgramName == "Photometrics")
				{
					cl.ValidationKey = "<VALIDATION_KEY_PHOTOMETRICS>";
				}

				//use registry storage for the CL license
				cl.StorageMode = LicenseStorageMode.ToRegistry;
			}

			//Note: You should only ever have one PP object on the heap at any one time because
			//they share a static variable.
			if (pp == null)
			{
				//Certain virtual machines get assigned a different MAC address after rebooting. So for these
				//customers we ignore the NIC address.
				if (ProtectionPLUSLicense.IsVM())
				{
					pp = new ProtectionPLUSLicense(sProgramName, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[]{
						new ComputerNameIdentifierAlgorithm(),
						new UserNameIdentifierAlgorithm()
					}));
				}
				else
				{
					pp = new ProtectionPLUSLicense(sProgramName);
				}
			}
		}

		public static void Load(string sProgramName)
		{
			// Makes sure both objects exist, then loads them; the load results are not returned.
			CreateLicense(sProgramName);

			cl.Load();

			//This loads and validates the license.
			pp.Load();
		}

		public static void Activate(string sProgramName)
		{
			// Loads both licenses before showing the form, so the activation form works with
			// current objects. The form's result is not returned, and callers run Check again
			// themselves.
			CreateLicense(sProgramName);
			cl.Load();

			//This loads and validates the license.
			pp.Load();

			LicenseActivateForm dialog = new LicenseActivateForm(sProgramName);
			Application.ShowModalDialog(dialog);
			dialog.Dispose();
		}

		public static void btnActivate_Click(System.Windows.Forms.Form dialog
			, System.Windows.Forms.TextBox textLicenseCode, System.Windows.Forms.TextBox textPassword, string sProgramName, System.Windows.Forms.TextBox textEmail)
		{
			// A non-empty email is stored in the registry and later becomes part of the PP
			// installation name.
			if (textEmail.Text != "")
				DMUtil.RegPut("email", textEmail.Text);

			if (textLicenseCode.Text == "")
			{
				System.Windows.Forms.MessageBox.Show(
					dialog, "Copy your license ID from the email we sent to this dialog box.", "DorleRa " + sProgramName, System.Windows.Forms.MessageBoxButtons.OK);
				textLicenseCode.Focus();
				textLicenseCode.SelectAll();
				return;
			}

			//remove any spaces or tabs in the string
			string sLicenseCode = textLicenseCode.Text;
			// Spaces and tabs are removed so pasted codes still match.
			sLicenseCode = sLicenseCode.Replace(" ", "");
			sLicenseCode = sLicenseCode.Replace("\t", "");

			//Starts with numbers means it is a PP license
			if (sLicenseCode.Length > 0 && Char.IsDigit(sLicenseCode[0]))
			{
				// PP activation needs a password. The code treats 1 as "Request activation
				// password" and opens that program's request page; in both cases focus returns to
				// the password box.
				if (textPassword.Text == "")
				{
					if (
						DMUtil.DoTaskDialog(sProgramName
							, "Activation Password Needed"
							, "This license ID requires an activation password."
							, "Request activation password"
							, "Enter activation password"
							, 2
							) == 1
					   )
					{
						if (sProgramName == "Electrical")
							DMUtil.Browse("http://www.dorlera.example/license/electrical.html");
						else if (sProgramName == "HVAC")
							DMUtil.Browse("http://www.dorlera.example/license/hvac.html");
						else if (sProgramName == "Plumbing")
							DMUtil.Browse("http://www.dorlera.example/license/plumbing.html");
						else if (sProgramName == "Photometrics")
							DMUtil.Browse("http://www.dorlera.example/license/photometrics.html");
					}

					textPassword.Focus();
					textPassword.SelectAll();
					return;
				}

				string sInstallName = "";
				if (textEmail.Text != "")
				{
					sInstallName = sInstallName + textEmail.Text + ", ";
				}
				// Installation name sent with the activation: "email, user, machine", or "user,
				// machine" when no email is given.
				sInstallName = sInstallName + Environment.UserName + ", " + Environment.MachineName;

				pp.InstallationName = sInstallName;

				string[] items = sLicenseCode.Split(':');

				//remove any spaces or tabs in the string
				string sActivationPassword = textPassword.Text;
				sActivationPassword = sActivationPassword.Replace(" ", "");
				sActivationPassword = sActivationPassword.Replace("\t", "");

				//ACTIVATE PP
				bool bActivated = pp.ActivateOnline(DMUtil.atoi(items[0]), sActivationPassword);
				bool bLoaded = false;
				string sNotLoadedReason = "";
				if (bActivated)
				{
					// After activation, pp is recreated with the same VM rule as CreateLicense and
					// then loaded from the file that activation wrote.
					if (ProtectionPLUSLicense.IsVM())
					{
						pp = new ProtectionPLUSLicense(sProgramName, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[]{
							new ComputerNameIdentifierAlgorithm(),
							new UserNameIdentifierAlgorithm()
						}));
					}
					else
					{
						pp = new ProtectionPLUSLicense(sProgramName);
					}

					//LOAD PP
					bLoaded = pp.Load(out sNotLoadedReason);
				}

				if (bActivated && bLoaded)
				{
					//SUCCESS
					DMAnalytics.SetTrait(DMAnalytics.Traits.ppLicenseId, pp.LicenseID.ToString());

					string sGoodPPInfo = "\n\n" + pp.Customer.CompanyName + "\n" + pp.QuantityOrdered.ToString() +
						DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");
					// Without a CL part, the PP license is term-based, so the safety license is
					// refreshed. With a CL part, the code is saved as a permanent CL license, and
					// if the save fails the safety license is used instead.
					if (items.Length < 2)
					{
						//using old PP license
						SetFallbackLicense(sProgramName);

						if (pp.EffectiveEndDate != DateTime.MinValue)
						{
							sGoodPPInfo = sGoodPPInfo + "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
						}
					}
					else
					{
						//using CL code
						cl.LicenseCode = items[1];

						if (cl.Save())
						{
							if (pp.EffectiveEndDate != DateTime.MinValue)
							{
								sGoodPPInfo = sGoodPPInfo + "\nPermanent license\nSupport and upgrades expire on " + pp.EffectiveEndDate.ToShortDateString();
							}
						}
						else
						{
							SetFallbackLicense(sProgramName);

							if (pp.EffectiveEndDate != DateTime.MinValue)
							{
								sGoodPPInfo = sGoodPPInfo + "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
							}
						}
					}

					System.Windows.Forms.MessageBox.Show(dialog, "License installed." + sGoodPPInfo, "DorleRa " + sProgramName, System.Windows.Forms.MessageBoxButtons.OK);
					dialog.Close();

					//The user was not able to activate before, so we have to validate again now that it is installed and loaded
					bLicensed = false;
					return;
				}
				else
				{
					string sDiagInfo = "\n\nActivated: ";
					string sDiagInfo2 = "\nLoaded: ";
					if (bActivated)
						sDiagInfo += "Success";
					else
						sDiagInfo += "Failed";

					if (bLoaded)
					{
						sDiagInfo2 += "Success";
					}
					else
					{
						sDiagInfo2 += "Failed";

						if (sNotLoadedReason != "")
						{
							sDiagInfo2 += "\n" + sNotLoadedReason;
						}
					}

					// When PP activation or loading fails but a CL part was given, that part
					// becomes the code, and the method goes on to the CL path below.
					if (items.Length > 1)
					{
						sLicenseCode = items[1];
					}
					else
					{
						if (pp.LastError == null)
						{
							DMUtil.EmailTaskDialog(sProgramName,
								"Activation Failed"
								, "Error activating license.", "License Activation Failed", "My license activation failed.\n\nLicense ID: " + sLicenseCode +
								"\nPassword: " + sActivationPassword +
								"\n\npp.LastError is null." +
								sDiagInfo + sDiagInfo2
								, "Try activating again"
							);
						}
						else
						{
							// The code treats 1 as the email button; 5013 is the activation limit
							// (existing comment).
							if (pp.LastError.ExtendedErrorNumber == 5013) //WebServiceExtendedError.MaximumActivationsReached
							{
								if (DMUtil.DoTaskDialog(sProgramName
									, "You have reached the maximum number of activations for your license."
									, "Contact us and we will increase your activation limit.\n\nPhone number: 555-555-0100 x2"
									, "Send an email to support@dorlera.example"
									, "Cancel", 2
									) == 1
								  )
								{
									DMUtil.EmailTaskDialog("Error activating license.", ""
										, "Activation Limit Reached"
										, "I have reached the maximum number of activations on my license. Can you please increase my activation limit for me?" +
										"\n\nLicense ID: " + sLicenseCode
									);
								}

								bLicensed = false;
							}
							else if (pp.LastError.ExtendedErrorNumber == 5019) //WebServiceExtendedError.ExpiredToken
							{
								if (DMUtil.DoTaskDialog(sProgramName
									, "Your license has expired."
									, "Contact us to renew your subscription.\n\nPhone number: 555-555-0100 x2"
									, "Send an email to support@dorlera.example"
									, "Cancel", 2
									) == 1
								  )
								{
									DMUtil.EmailTaskDialog("License has expired."
										, ""
										, "License Expired"
										, "My license has expired. Can you please help me renew it?" +
										"\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\nExpiration Error Code 3" +
										"\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError()
									);
								}

								bLicensed = false;
							}
							else
							{
								DMUtil.EmailTaskDialog(sProgramName,
									"Activation Failed"
									, "Error activating license." + pp.GetError(), "License Activation Failed", "My license activation failed.\n\nLicense ID: " + sLicenseCode +
									"\nPassword: " + sActivationPassword + pp.GetError() +
									sDiagInfo + sDiagInfo2
									, "Try activating again"
								);

								// Extended error 5008 moves focus back to the license ID box so it
								// can be re-entered.
								if (pp.LastError.ExtendedErrorNumber == 5008)
								{
									textLicenseCode.Focus();
									textLicenseCode.SelectAll();
								}
							}
						}

						return;
					}
				}
			}

			// The previous CL code is kept so it can be restored if the new code is rejected.
			string sPreviousLicenseCode = cl.LicenseCode;
			cl.LicenseCode = sLicenseCode;
			// A failed save is reported, but the status checks below still run, because cl.Status
			// shows whether the new code is usable.
			if (!cl.Save())
			{
				DMUtil.EmailTaskDialog(sProgramName, "Error Saving License"
					, "Error saving license.\n\nError Code: " + cl.Status.ToString()
					, "Error Saving CL License", "There was an error saving my CL license file.\n\nCL Error Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseCode);
			}

			if (cl.Status == LicenseStatus.Valid)
			{
				DMAnalytics.SetTrait(DMAnalytics.Traits.cryptoLicenseId, cl.LicenseCode);
				// HubSpot-style contact ID from the license's user data; when present it goes to
				// the registry and the analytics class.
				string sHSContactID = cl.GetUserDataFieldValue("HSContactID", "#");
				if (sHSContactID != null && sHSContactID != "")
				{
					DMUtil.RegPut("HSContactID", sHSContactID);
					DMAnalytics.HSContactID = sHSContactID;
				}

				//If we have loaded an old PP license file, clear it because it will load on the next Load call and take
				//precedence over the new CL license code
				pp.Clear();

				string sDemoInfo = "";
				// Expiry text is taken from the first limit present: a fixed date, then
				// unique-usage days, then usage days. Example: 10 remaining usage days shows the
				// date ten days from now.
				if (cl.HasDateExpires)
				{
					sDemoInfo = "\n\nLicense expires on " + cl.DateExpires.ToShortDateString() + ".";
				}
				else if (cl.HasMaxUniqueUsageDays)
				{
					if (cl.RemainingUniqueUsageDays == 0)
						sDemoInfo = "\n\nLicense has expired.";
					else
						sDemoInfo = "\n\nLicense expires after " + cl.RemainingUniqueUsageDays + " more " +
							DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
				}
				else if (cl.HasMaxUsageDays)
				{
					if (cl.RemainingUsageDays == 0)
						sDemoInfo = "\n\nLicense has expired.";
					else
						sDemoInfo = "\n\nLicense expires on " + System.DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
				}

				System.Windows.Forms.MessageBox.Show(dialog, "License installed." + sDemoInfo, "DorleRa " + sProgramName, System.Windows.Forms.MessageBoxButtons.OK);
				dialog.Close();

				bLicensed = false;
			}
#pragma warning disable CS0618
			else if (cl.Status == LicenseStatus.EvaluationExpired && cl.IsFeaturePresentEx(1))
#pragma warning restore CS0618
			{
				//If we have loaded an old PP license file, clear it because it will load on the next Load call and take
				//precedence over the new CL license code
				pp.Clear();

				// A permanent license older than its support end date is still installed; the
				// message shows when support ended.
				System.Windows.Forms.MessageBox.Show(dialog,
							"Permanent license installed.\n\nSupport and upgrades expired on " + cl.DateExpires.ToShortDateString() + "."
							, "DorleRa " + sProgramName, System.Windows.Forms.MessageBoxButtons.OK);
				dialog.Close();
				bLicensed = false;
			}
			else
			{
				if (cl.Status == LicenseStatus.InvalidSignature)
				{
					DMUtil.EmailTaskDialog(sProgramName,
						"Invalid License ID"
						, "The license ID that was entered is not valid."
						, "My license ID is invalid.\n\nLicense ID: " + sLicenseCode);

					textLicenseCode.Focus();
					textLicenseCode.SelectAll();
				}
				else
				{
					DMUtil.EmailTaskDialog(sProgramName,
						"License Error"
						, "There was an error with the license ID that was entered.\n\nError Code: " + cl.Status.ToString()
						, "My license ID is invalid.\n\nError Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseCode);
				}

				// A rejected code is replaced by the previous one, and the license is saved again.
				cl.LicenseCode = sPreviousLicenseCode;
				cl.Save();
			}

			// The stored license is reloaded, so cl matches the registry after any of the paths
			// above.
			if (!cl.Load())
			{
				DMUtil.EmailTaskDialog(sProgramName
					, "License Loading Error"
					, "There was an error loading the license.\n\nError Code: " + cl.Status.ToString()
					, "There was an error loading my license.\n\nError Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sLicenseCode);
			}
		}

		public static void CreateExpiredLicense(string sProgramName)
		{
			// pp and cl must already exist. The PP file is cleared, a fresh pp is created with the
			// VM rule, and the CL license is deactivated and saved.
			pp.Clear();

			//Note: You should only ever have one PP object on the heap at any one time because
			//they share a static variable.
			if (ProtectionPLUSLicense.IsVM())
			{
				pp = new ProtectionPLUSLicense(sProgramName, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[]{
						new ComputerNameIdentifierAlgorithm(), new UserNameIdentifierAlgorithm()
					}));
			}
			else
			{
				pp = new ProtectionPLUSLicense(sProgramName);
			}

			cl.Deactivate();
			cl.Save();
		}

		public static string GetExpirationText()
		{
			// A loadable PP license takes priority. If it has no end date (DateTime.MinValue), the
			// method falls through to "not currently installed" instead of reading the CL limits.
			if (pp.Load())
			{
				if (pp.EffectiveEndDate != DateTime.MinValue)
				{
					return "License expires on " + pp.EffectiveEndDate.ToShortDateString() + ".";
				}
			}
			else
			{
				if (cl.HasDateExpires)
				{
					return "License expires on " + cl.DateExpires.ToShortDateString() + ".";
				}
				else if (cl.HasMaxUniqueUsageDays)
				{
					if (cl.RemainingUniqueUsageDays == 0)
						return "License has expired.";
					else
						return "License expires after " + cl.RemainingUniqueUsageDays + " more " +
							DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
				}
				else if (cl.HasMaxUsageDays)
				{
					if (cl.RemainingUsageDays == 0)
						return "License has expired.";
					else
						return "License expires on " + System.DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
				}
			}

			return "License is not currently installed.";
		}

		public static string AboutString(string sProgramName)
		{
			// Load makes sure both objects exist; pp.Load is then called again so its result picks
			// the PP or the CL text.
			Load(sProgramName);

			string lookup_licensed_to = "";
			string lookup_count_of_licenses = "";
			string lookup_license_exp_date = "";

			if (pp.Load())
			{
				lookup_licensed_to = "\nLicensed to " + pp.Customer.CompanyName + "\nLicense ID " + pp.LicenseID;

				if (pp.IsFloating())
				{
					lookup_count_of_licenses = "\n" + pp.QuantityOrdered.ToString() + " Floating" + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");
				}
				else
				{
					lookup_count_of_licenses = "\n" + pp.QuantityOrdered.ToString() + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");
				}

				if (pp.EffectiveEndDate != DateTime.MinValue)
				{
#pragma warning disable CS0618
					// With a PP license, feature 1 on the CL license decides whether the PP end
					// date is labeled as support end (permanent) or as license end.
					if (cl.IsFeaturePresentEx(1 /*CL_FEATURE_NO_EXPIRATION_DATE*/))
#pragma warning restore CS0618
					{
						//CL permanent
						if (pp.EffectiveEndDate < System.DateTime.Now)
						{
							lookup_license_exp_date = "\nPermanent license\nSupport and upgrades expired on " + pp.EffectiveEndDate.ToShortDateString();
						}
						else
						{
							lookup_license_exp_date = "\nPermanent license\nSupport and upgrades expire on " + pp.EffectiveEndDate.ToShortDateString();
						}
					}
					else
					{
						//CL crypto license
						lookup_license_exp_date = "\nLicense expires on " + pp.EffectiveEndDate.ToShortDateString();
					}
				}

				// While the safety license is in use, the stored reason and the safety license's
				// own limit are added.
				if (bUsingSafety)
				{
					lookup_license_exp_date = lookup_license_exp_date + "\n\n";

					if (sSafetyLicenseReason != "")
						lookup_license_exp_date = lookup_license_exp_date + sSafetyLicenseReason + "\n";
					else
						lookup_license_exp_date = lookup_license_exp_date + "License is properly configured.\n";

					if (cl.HasDateExpires)
					{
						lookup_license_exp_date = lookup_license_exp_date + "Safety license expires on " + cl.DateExpires.ToShortDateString();
					}
					else if (cl.HasMaxUniqueUsageDays)
					{
						lookup_license_exp_date = lookup_license_exp_date + "Safety license expires in " + cl.RemainingUniqueUsageDays + " more " +
							DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use";
					}
				}
			}
			else
			{
				// Without a PP license, company and license count come from CL user data fields.
				// Empty, null or "0" values are left out.
				lookup_licensed_to = cl.GetUserDataFieldValue("Company", "#");
				if (lookup_licensed_to == null || lookup_licensed_to == "")
				{
					lookup_licensed_to = "";
				}
				else
				{
					lookup_licensed_to = "\nLicensed to " + lookup_licensed_to;
				}

				lookup_count_of_licenses = cl.GetUserDataFieldValue("Licenses", "#");
				if (lookup_count_of_licenses == null || lookup_count_of_licenses == "0" || lookup_count_of_licenses == "")
				{
					lookup_count_of_licenses = "";
				}
				else
				{
					lookup_count_of_licenses = "\n" + lookup_count_of_licenses + DMUtil.MakePlural(DMUtil.atoi(lookup_count_of_licenses), " License", " Licenses");
				}

				lookup_license_exp_date = "";
				// Same label logic as the PP branch, using the CL license's own dates and
				// usage-day limits.
				if (cl.HasDateExpires)
				{
					//CL permanent
#pragma warning disable CS0618
					if (cl.IsFeaturePresentEx(1 /*CL_FEATURE_NO_EXPIRATION_DATE*/))
#pragma warning restore CS0618
					{
						if (cl.DateExpires < System.DateTime.Now)
						{
							lookup_license_exp_date = "\nPermanent license\nSupport and upgrades expired on " + cl.DateExpires.ToShortDateString();
						}
						else
						{
							lookup_license_exp_date = "\nPermanent license\nSupport and upgrades expire on " + cl.DateExpires.ToShortDateString();
						}
					}
					else
					{
						//CL crypto license
						lookup_license_exp_date = "\nLicense expires on " + cl.DateExpires.ToShortDateString();
					}
				}
				else if (cl.HasMaxUniqueUsageDays)
				{
					if (cl.RemainingUniqueUsageDays == 0)
						lookup_license_exp_date = "\nLicense has expired";
					else
						lookup_license_exp_date = "\nLicense expires after " + cl.RemainingUniqueUsageDays + " more " +
							DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use";
				}
				else if (cl.HasMaxUsageDays)
				{
					if (cl.RemainingUsageDays == 0)
						lookup_license_exp_date = "\nLicense has expired";
					else
						lookup_license_exp_date = "\nLicense expires on " + System.DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString();
				}
			}

			return lookup_licensed_to + lookup_count_of_licenses + lookup_license_exp_date;
		}

		public static string NameString(string sProgramName)
		{
			Load(sProgramName);

			// Returns the PP customer's company name, or an empty string when no PP license loads.
			if (pp.Load())
			{
				return pp.Customer.CompanyName;
			}

			return "";
		}

		public static bool Expired(string sProgramName)
		{
			CreateLicense(sProgramName);

			// True whenever the CL license loads with expired evaluation status and feature 1,
			// that is, the permanent-license case; DateExpires is not compared with any release
			// date here.
			if (cl.Load() && cl.Status == LicenseStatus.EvaluationExpired
#pragma warning disable CS0618
				&& cl.IsFeaturePresentEx(1 /*CL_FEATURE_NO_EXPIRATION_DATE*/))
#pragma warning restore CS0618
			{
				return true;
			}

			return false;
		}

		public static void PrintValidation(string sProgramName)
		{
			CreateLicense(sProgramName);

			// Validates a loaded PP license with argument true; otherwise writes a note to the
			// command line of the active document, which must exist.
			if (pp != null && pp.Load())
			{
				pp.Validate(true);
			}
			else
			{
				Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nProtection Plus license not in use.");
			}
		}
	}
}
