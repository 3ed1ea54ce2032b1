/*
 * Builds the activation dialog in code and hands its three text boxes to
 * DMLicense.btnActivate_Click, which reads them, reports failures and closes the form on success.
 * The Activate button has no DialogResult, so pressing it never closes the dialog by itself.
 * Cancel and Esc close it with DialogResult.Cancel.
 */
using System;
using System.Windows.Forms;

namespace DorleRa
{
	//Asks for the license ID, the activation password and an e-mail address, and activates the license.
	//It stays open while activation fails, and gives DialogResult.OK once btnActivate_Click has installed a license and closed it.
	internal class LicenseActivateForm : Form
	{
		private string sProgramName;
		/// <summary>
		/// The control names are read back: after a failed activation, the name of the focused box
		/// shows which entry was wrong.
		/// </summary>
		private TextBox textLicenseCode = new TextBox { Name = "textLicenseCode", Width = 300 };
		private TextBox textPassword = new TextBox { Name = "textPassword", Width = 300 };
		private TextBox textEmail = new TextBox { Name = "textEmail", Width = 300 };
		/// <summary>
		/// True only while DMLicense.btnActivate_Click runs, so a Close from inside that call is
		/// told apart from Cancel or the window's close box.
		/// </summary>
		private bool bActivating = false;

		public LicenseActivateForm(string sProgramName)
		{
			this.sProgramName = sProgramName;
			Text = "DorleRa " + sProgramName;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = false;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;

			Button btnActivate = new Button { Text = "Activate", AutoSize = true };
			Button btnCancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
			btnActivate.Click += btnActivate_Click;
			FormClosing += (sender, e) => { if (bActivating) DialogResult = DialogResult.OK; };

			// AddRow puts each label in the left column and its box in the right. The button panel
			// goes last and spans both columns.
			TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
			AddRow(table, "License ID:", textLicenseCode);
			AddRow(table, "Activation password:", textPassword);
			AddRow(table, "E-mail address:", textEmail);
			FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
			buttons.Controls.Add(btnActivate);
			buttons.Controls.Add(btnCancel);
			table.Controls.Add(buttons);
			table.SetColumnSpan(buttons, 2);
			Controls.Add(table);
			AcceptButton = btnActivate;
			CancelButton = btnCancel;
		}

		private static void AddRow(TableLayoutPanel table, string sLabel, TextBox textBox)
		{
			table.Controls.Add(new Label { Text = sLabel, AutoSize = true, Anchor = AnchorStyles.Left });
			table.Controls.Add(textBox);
		}

		private void btnActivate_Click(object sender, EventArgs e)
		{
			bActivating = true;
			DMLicense.btnActivate_Click(this, textLicenseCode, textPassword, sProgramName, textEmail);
			bActivating = false;
		}
	}
}
