using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorleRa.Tests
{
	//Answers the modal dialogs that a job opens, from a Windows Forms timer, and keeps what each said.
	//A dialog whose text holds a key gets that key's next answer; any other dialog is closed.
	internal sealed class Dialogs : IDisposable
	{
		private readonly List<KeyValuePair<string, Queue<Action<Form>>>> answers = new List<KeyValuePair<string, Queue<Action<Form>>>>();
		private readonly Timer timer = new Timer { Interval = 100 };
		private Form lastAnswered;
		private int iTicksWaited;

		public readonly List<string> Said = new List<string>();

		public Dialogs()
		{
			timer.Tick += (sender, e) => AnswerTopDialog();
			timer.Start();
		}

		public void Answer(string sKey, params Action<Form>[] keyAnswers)
		{
			answers.Add(new KeyValuePair<string, Queue<Action<Form>>>(sKey, new Queue<Action<Form>>(keyAnswers)));
		}

		public static Action<Form> Press(int iButton)
		{
			return form => Descendants(form).OfType<Button>().ElementAt(iButton - 1).PerformClick();
		}

		//Types into the activation dialog and presses Activate
		public static Action<Form> Enter(string sLicenseID, string sPassword = "", string sEmail = "")
		{
			return form =>
			{
				form.Controls.Find("textLicenseCode", true)[0].Text = sLicenseID;
				form.Controls.Find("textPassword", true)[0].Text = sPassword;
				form.Controls.Find("textEmail", true)[0].Text = sEmail;
				Press(1)(form);
			};
		}

		public bool Saw(string sText)
		{
			return Said.Any(s => s.Contains(sText));
		}

		private void AnswerTopDialog()
		{
			Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
			//A dialog still open three seconds after its answer is answered again, so that a broken job fails and does not hang
			if (form == null || (form == lastAnswered && ++iTicksWaited < 30))
				return;

			lastAnswered = form;
			iTicksWaited = 0;
			string sText = string.Join("\n", Descendants(form).Select(TextOf));
			Said.Add(sText);
			Queue<Action<Form>> queue = answers.Where(a => sText.Contains(a.Key) && a.Value.Count > 0).Select(a => a.Value).FirstOrDefault();
			Action<Form> answer = queue == null ? (f => f.Close()) : queue.Dequeue();
			//Answer from the message loop, so that a dialog this one opens is answered too
			form.BeginInvoke(answer, form);
		}

		private static IEnumerable<Control> Descendants(Control control)
		{
			return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(Descendants));
		}

		//Mono's message box draws its text: it is read from the form
		private static string TextOf(Control control)
		{
			FieldInfo messageText = control.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			return control.GetType().Name + ": " + control.Text + (messageText == null ? "" : "\n" + messageText.GetValue(control));
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}

	//Each test starts without a license: no DorleRa registry values or files, no stored license code,
	//and DMLicense's own state reset through its own calls.
	public abstract class LicenseTest : IDisposable
	{
		protected const string sProgram = "Electrical";
		protected static readonly DateTime dtRelease = new DateTime(2026, 8, 1);
		protected static readonly string sAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleRa");
		internal readonly Dialogs dialogs = new Dialogs();

		protected LicenseTest()
		{
			DMLicense.Load(sProgram);
			DMLicense.CloseNetworkSession(sProgram, false);
			DMLicense.Remove();
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\DorleRa", false);
			if (Directory.Exists(sAppData))
				Directory.Delete(sAppData, true);
		}

		//Every run is behind the license check: Check answers false, and this gives its sError
		protected static string CheckError()
		{
			string sError;
			Assert.False(DMLicense.Check(false, sProgram, dtRelease, out sError));
			return sError;
		}

		public void Dispose()
		{
			dialogs.Dispose();
		}
	}
}
