// Stand-in for BricsCAD, the CAD program that loads DorleRa's plug-ins. It is not rebuilt: this is only what
// lets the plug-in's code run outside it. Dialogs are shown modally, and the editor's command line is the
// standard output.
using System;
using System.Windows.Forms;

namespace Bricscad.ApplicationServices
{
	public static class Application
	{
		public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

		public static DialogResult ShowModalDialog(Form formToShow)
		{
			return formToShow.ShowDialog();
		}
	}

	public class DocumentCollection
	{
		public Document MdiActiveDocument { get; } = new Document();
	}

	public class Document
	{
		public Editor Editor { get; } = new Editor();
	}

	public class Editor
	{
		public void WriteMessage(string message)
		{
			Console.Write(message);
		}
	}
}
