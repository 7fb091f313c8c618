using System;
using System.Windows.Forms;

namespace Dorneria.StablUsbId
{
	/// <summary>Entry point for the STABL USB ID application.</summary>
	internal static class Program
	{
		/// <summary>
		/// Windows Forms and the clipboard calls need a single-threaded apartment.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}
