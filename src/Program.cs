using System;
using System.Windows.Forms;

/* Program: starts dorveTra with its main window. */

static class Program
{
	[STAThread]
	static void Main()
	{
		Application.EnableVisualStyles();
		Application.Run(new MainForm());
	}
}
