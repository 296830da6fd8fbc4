/*
 * Entry point. When SingleInstance.Start returns true, it runs the tray context on this STA thread
 * until exit and shows any escaping exception in a message box. It then calls SingleInstance.Stop.
 */
using System;
using System.Windows.Forms;
using MutexManager;

namespace TrayTest
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			if (!SingleInstance.Start())
				return;

			// Enable visual styles.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			try
			{
				CustomApplicationContext context = new CustomApplicationContext();
				Application.Run(context);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Program Terminated Unexpectedly", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			SingleInstance.Stop();
		}
	}
}
