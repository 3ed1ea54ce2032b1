/*
 * Holds small helpers shared by the license code: string and bool values kept under the current
 * user's DorleRa registry key, a task-style dialog built as a Windows Forms form and shown through
 * the host's modal dialog call, and e-mail variants of it that open a support message. The dialog
 * returns the number of the button pressed, and the e-mail variants open the message only when
 * button 1 is pressed. Each registry call opens the key afresh and disposes it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Application = Bricscad.ApplicationServices.Application;

namespace DorleRa
{
	internal static class DMUtil
	{
		private const string sRegistryKey = @"Software\DorleRa";

		public static void RegPut(string sName, string sValue)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sRegistryKey))
				key.SetValue(sName, sValue);
		}

		/// <summary>
		/// Stored as a DWord 1 or 0, which RegGetBool reads back by comparing the boxed value with
		/// int 1, so a string "1" written by the other RegPut reads as false.
		/// </summary>
		public static void RegPut(string sName, bool bValue)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sRegistryKey))
				key.SetValue(sName, bValue ? 1 : 0, RegistryValueKind.DWord);
		}

		//false when the value is missing
		public static bool RegGetBool(string sName)
		{
			// OpenSubKey does not create the key and gives null when it is missing, which the null
			// test turns into false.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(sRegistryKey))
				return key != null && Equals(key.GetValue(sName), 1);
		}

		public static int DoTaskDialog(string sProgramName, string sInstruction, string sContent, string sButton1, string sButton2, int iDefault)
		{
			return DoTaskDialog(sProgramName, sInstruction, sContent, sButton1, sButton2, "", "", iDefault);
		}

		public static int DoTaskDialog(string sProgramName, string sInstruction, string sContent, string sButton1, string sButton2, string sButton3, int iDefault)
		{
			return DoTaskDialog(sProgramName, sInstruction, sContent, sButton1, sButton2, sButton3, "", iDefault);
		}

		//Shows one button for each text that is not empty and returns the number of the button pressed,
		//or iDefault, the default button, when the dialog is closed without a press.
		public static int DoTaskDialog(string sProgramName, string sInstruction, string sContent, string sButton1, string sButton2, string sButton3, string sButton4, int iDefault)
		{
			// Starting at iDefault makes a close without a press return the default, and the click
			// handlers overwrite this captured variable.
			int iPressed = iDefault;
			using (Form dialog = new Form())
			{
				// With an empty program name, Trim turns "DorleRa " into "DorleRa".
				dialog.Text = ("DorleRa " + sProgramName).Trim();
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.MinimizeBox = false;
				dialog.MaximizeBox = false;
				dialog.StartPosition = FormStartPosition.CenterScreen;
				dialog.AutoSize = true;
				dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;

				FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
				// A maximum width of 460 with height 0 makes the labels wrap at 460 pixels and
				// grow downward as needed.
				panel.Controls.Add(new Label { Text = sInstruction, AutoSize = true, MaximumSize = new Size(460, 0), Font = new Font(dialog.Font.FontFamily, 11, FontStyle.Bold) });
				panel.Controls.Add(new Label { Text = sContent, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(3, 8, 3, 12) });
				dialog.Controls.Add(panel);

				string[] asButtons = { sButton1, sButton2, sButton3, sButton4 };
				for (int i = 0; i < asButtons.Length; i++)
				{
					if (string.IsNullOrEmpty(asButtons[i]))
						continue;

					// Each button keeps its position number, not a count of the shown buttons:
					// with sButton2 empty, the third text is still button 3.
					int iButton = i + 1;
					Button button = new Button { Text = asButtons[i], AutoSize = true, MinimumSize = new Size(460, 30), TextAlign = ContentAlignment.MiddleLeft };
					button.Click += (sender, e) => { iPressed = iButton; dialog.Close(); };
					panel.Controls.Add(button);
					// When iDefault names an empty or missing button, no button becomes the accept
					// button, yet closing still returns iDefault.
					if (iButton == iDefault)
					{
						dialog.AcceptButton = button;
						dialog.ActiveControl = button;
					}
				}

				Application.ShowModalDialog(dialog);
			}
			return iPressed;
		}

		//The content is the e-mail's subject too
		public static void EmailTaskDialog(string sProgramName, string sInstruction, string sContent, string sBody)
		{
			EmailTaskDialog(sProgramName, sInstruction, sContent, sContent, sBody);
		}

		public static void EmailTaskDialog(string sProgramName, string sInstruction, string sContent, string sSubject, string sBody)
		{
			EmailTaskDialog(sProgramName, sInstruction, sContent, sSubject, sBody, "Close");
		}

		//Shows the message and offers "Ask for help", which opens an e-mail to support
		public static void EmailTaskDialog(string sProgramName, string sInstruction, string sContent, string sSubject, string sBody, string sOtherButton)
		{
			// The default of 2 means that closing the dialog, like pressing the other button,
			// opens no e-mail.
			if (DoTaskDialog(sProgramName, sInstruction, sContent, "Ask for help", sOtherButton, 2) == 1)
			{
				// EscapeDataString percent-encodes spaces, ampersands and line breaks, so that the
				// subject and body cannot split the query.
				Browse("mailto:support@dorlera.example?subject=" + Uri.EscapeDataString(sSubject) + "&body=" + Uri.EscapeDataString(sBody));
			}
		}

		//The same, with the program name and this system's details added to the e-mail
		public static void EmailDiagnosticTaskDialog(string sProgramName, string sInstruction, string sContent, string sSubject, string sBody)
		{
			EmailTaskDialog(sProgramName, sInstruction, sContent, sSubject, sBody +
				"\n\nProgram: DorleRa " + sProgramName +
				"\nSystem: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? ", 64-bit" : ", 32-bit") +
				"\n.NET: " + Environment.Version +
				"\nComputer: " + Environment.MachineName + ", user: " + Environment.UserName);
		}

		public static void Browse(string sAddress)
		{
			try
			{
				// The address is handed to whatever program the system associates with it.
				Process.Start(sAddress);
			}
			catch (Win32Exception)
			{
				//No program on this system opens the address, so show it to be opened by hand
				MessageBox.Show("Open this address in your browser or e-mail program:\n\n" + sAddress, "DorleRa");
			}
		}

		public static string MakePlural(int iCount, string sOne, string sMany)
		{
			return iCount == 1 ? sOne : sMany;
		}

		//The number at the start of the string, 0 when there is none
		public static int atoi(string s)
		{
			// Counts the leading digits: "12ab" gives 2 and the value 12; "abc" gives an empty
			// string, which TryParse rejects, leaving 0; a digit run too long for an int also
			// fails and gives 0.
			int iLength = 0;
			while (iLength < s.Length && s[iLength] >= '0' && s[iLength] <= '9')
				iLength++;

			int iValue;
			int.TryParse(s.Substring(0, iLength), out iValue);
			return iValue;
		}
	}
}
