/*
 * Drives DMLicense through its checks, activation, fallback and session calls. Each dialog's
 * answer is scripted through dialogs.Answer by text the dialog contains, and what was shown is
 * read back through dialogs.Said and dialogs.Saw. Results are judged by the text CheckError
 * returns, such as "DEMO", "QUIT" or an empty string, and by the files, registry values and log
 * lines left behind.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DorleRa.Tests
{
	public class DMLicenseTests : LicenseTest
	{
		[Fact]
		public void Check_FirstRun_AnswersDemoAndTracksTheTrialOnce()
		{
			Assert.Equal("DEMO", CheckError());
			Assert.True(DMLicense.IsDemo);
			// A second check must not log the trial again: exactly one log line may name it.
			Assert.Equal("DEMO", CheckError());

			Assert.Single(File.ReadAllLines(Path.Combine(sAppData, "analytics.log")), s => s.Contains("Trial Activated"));
			Assert.Empty(dialogs.Said);
		}

		[Fact]
		public void Check_StoredCodeThatNoLongerLoads_OpensLicenseFormAndCancelQuits()
		{
			DMLicense.SetFallbackLicense(sProgram);
			// Press(2) chooses the form's second button, Cancel.
			dialogs.Answer("Activation password:", Dialogs.Press(2));

			Assert.Equal("QUIT", CheckError());
			Assert.StartsWith("LicenseForm", dialogs.Said.Single());
		}

		[Fact]
		public void Check_LicenseFileThatFailsToLoad_FallsBackToTheSafetyLicense()
		{
			DMLicense.Load(sProgram);
			// This parses as signed XML but its signature does not verify, so loading fails with
			// error 9001 instead of being treated as a missing file.
			File.WriteAllText(DMLicense.pp.sAppDataLicense, "<Signed><Content /><Signature /></Signed>");

			Assert.Equal("", CheckError());
			Assert.False(DMLicense.IsDemo);
			Assert.True(dialogs.Saw("Safety License Has Expired"));
		}

		[Theory]
		[InlineData("", "", "Copy your license ID", "textLicenseCode")]
		[InlineData("12345", "", "Activation Password Needed", "textPassword")]
		[InlineData("12345", "secret", "Error 9102, extended error 5008", "textLicenseCode")]
		[InlineData("NOT-A-CODE", "", "Invalid License ID", "textLicenseCode")]
		public void Activate_DialogHandsTheEntryToBtnActivateClick_WhichSaysWhyItFailedAndKeepsTheEmail(string sLicenseID, string sPassword, string sMessage, string sFocused)
		{
			string sFocusedAfter = null;
			// The dialog stays open after a failed activation, so the callback records which box
			// has focus and then closes it.
			dialogs.Answer("Activation password:", Dialogs.Enter(sLicenseID, sPassword, "me@example.com"), form => { sFocusedAfter = form.ActiveControl.Name; form.Close(); });

			DMLicense.Activate(sProgram);

			Assert.True(dialogs.Saw(sMessage));
			Assert.Equal(sFocused, sFocusedAfter);
			// The e-mail address is stored even though every case here fails.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\DorleRa"))
				Assert.Equal("me@example.com", key.GetValue("email"));
			// None of the failed attempts installed a license.
			Assert.Equal("DEMO", CheckError());
		}

		[Fact]
		public void Activate_InvalidCode_RestoresThePreviousCode()
		{
			DMLicense.Load(sProgram);
			DMLicense.SetFallbackLicense(sProgram);
			dialogs.Answer("Activation password:", Dialogs.Enter("NOT-A-CODE"));

			DMLicense.Activate(sProgram);

			Assert.True(dialogs.Saw("Invalid License ID"));
			DMLicense.cl.Load();
			Assert.Equal("<FALLBACK_LICENSE_CODE_ELECTRICAL>", DMLicense.cl.LicenseCode);
		}

		[Fact]
		public void LicenseInformation_WithoutALicense_SaysThatNoneIsInstalled()
		{
			Assert.Equal("", DMLicense.AboutString(sProgram));
			Assert.Equal("", DMLicense.NameString(sProgram));
			Assert.Equal("License is not currently installed.", DMLicense.GetExpirationText());
			Assert.False(DMLicense.Expired(sProgram));
		}

		[Fact]
		public void RemoveAndCreateExpiredLicense_ClearTheStoredLicenses()
		{
			DMLicense.Load(sProgram);
			DMLicense.SetFallbackLicense(sProgram);
			File.WriteAllText(DMLicense.pp.sAppDataLicense, "<Signed />");

			DMLicense.CreateExpiredLicense(sProgram);
			Assert.False(File.Exists(DMLicense.pp.sAppDataLicense));

			DMLicense.Remove();
			Assert.Equal("DEMO", CheckError());
			Assert.Empty(dialogs.Said);
		}

		[Fact]
		public void PrintValidation_WithoutAProtectionPlusLicense_WritesToTheCommandLine()
		{
			// The editor writes its messages to standard output, so the output is captured here
			// and restored in finally even if the call throws.
			TextWriter console = Console.Out;
			StringWriter commandLine = new StringWriter();
			Console.SetOut(commandLine);
			try
			{
				DMLicense.PrintValidation(sProgram);
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Equal("\nProtection Plus license not in use.", commandLine.ToString());
		}

		[Fact]
		public void CloseNetworkSession_ClosesAndClearsAStoredSession()
		{
			DMLicense.Load(sProgram);
			File.WriteAllText(DMLicense.pp.sAppDataFloatingLicense, "<Signed />");

			// A certificate that does not verify is still cleared: its file is deleted and the
			// session dropped.
			DMLicense.CloseNetworkSession(sProgram, true);
			Assert.False(File.Exists(DMLicense.pp.sAppDataFloatingLicense));
			Assert.Null(DMLicense.session);

			// A second close, with nothing stored, must show no dialog.
			DMLicense.CloseNetworkSession(sProgram, true);
			Assert.Empty(dialogs.Said);
		}

		[Fact]
		public void BrowseToBuyNowPage_OpensTheProgramsPage()
		{
			DMLicense.BrowseToBuyNowPage("HVAC");

			// The page address carries the program name in lower case.
			Assert.True(dialogs.Saw("https://www.dorlera.example/products/hvac/index.html"));
		}

		[Fact]
		public void TaskDialogExpiredDemo_EmailButton_AsksSupportForAnExtension()
		{
			dialogs.Answer("Your 30 day trial license has expired.", Dialogs.Press(2));
			// Two dialogs are answered in turn: first button 2 of the expired-trial dialog, then
			// button 1 of the dialog it leads to.
			dialogs.Answer("Trial license has expired.", Dialogs.Press(1));

			Assert.False(DMLicense.TaskDialog_ExpiredDemo(sProgram, dtRelease));
			Assert.True(dialogs.Saw("mailto:support@dorlera.example?subject=Expired%20DorleRa%20Electrical%20Trial"));
		}

		[Fact]
		public void TaskDialogExpiredDemo_EnterLicenseIdButton_OpensActivationThenChecksAgain()
		{
			dialogs.Answer("Your 30 day trial license has expired.", Dialogs.Press(1));

			Assert.False(DMLicense.TaskDialog_ExpiredDemo(sProgram, dtRelease));
			// Said[1] is the second dialog shown, the activation form opened from the first.
			Assert.StartsWith("LicenseActivateForm", dialogs.Said[1]);
			Assert.True(DMLicense.IsDemo);
		}

		[Fact]
		public void SetFallbackLicense_StoresTheProgramsCode()
		{
			DMLicense.Load(sProgram);
			DMLicense.SetFallbackLicense(sProgram);

			DMLicense.cl.Load();
			Assert.Equal("<FALLBACK_LICENSE_CODE_ELECTRICAL>", DMLicense.cl.LicenseCode);
		}

		[Fact]
		public void UseFallbackLicense_WithoutAValidOne_SaysItHasExpiredAndOffersHelpWithTheDetails()
		{
			DMLicense.Load(sProgram);
			dialogs.Answer("Safety License Has Expired", Dialogs.Press(1));

			Assert.False(DMLicense.UseFallbackLicense(sProgram, dtRelease, "Error refreshing your license.", "Refresh Error"));
			string sEmail = dialogs.Said.Single(s => s.Contains("mailto:"));
			Assert.Contains("Refresh%20Error", sEmail);
			// The message is URL-encoded: a space becomes %20 and a colon %3A, so "Program:
			// DorleRa Electrical" appears as shown.
			Assert.Contains("Program%3A%20DorleRa%20Electrical", sEmail);
		}
	}
}
