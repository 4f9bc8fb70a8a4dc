/*
 * Starts the Windows Forms application with visual styles and runs frmTest as the main window.
 */
using System;
using System.Windows.Forms;

namespace USB_CallerID_Test
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new frmTest());
		}
	}
}
