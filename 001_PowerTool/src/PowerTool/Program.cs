using System;
using System.Windows.Forms;

namespace PowerTool
{
	/// <summary>
	/// The start: the command line decides between the capture at the console (/NOGUI) and the
	/// main window. The exit code is the one the parser or the run leaves in GlobalSetting.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			GlobalSetting setting = GlobalSetting.GetSettings();
			if (CmdLineParser.ParseCmd(args) && setting.exitCode != ExitCode.ExitRequested)
			{
				if (setting.runMode == RunMode.NoGUI)
				{
					Controller.Instance().RunAtConsole();
				}
				else
				{
					ThreadMain(args);
				}
			}
			return (int)setting.exitCode;
		}

		/// <summary>
		/// Runs the main window on the calling thread until it closes; Automation.OpenApplication
		/// starts it on a thread of its own.
		/// </summary>
		public static void ThreadMain(object args)
		{
			Application.EnableVisualStyles();
			// An exception that escapes a window's message handling is logged and handed to the
			// automation client, and the window goes on.
			Application.ThreadException += (sender, e) =>
			{
				Log.WriteLine("Unhandled exception: " + e.Exception);
				if (Automation.instance != null)
				{
					Automation.instance.UnhandledException(e.Exception);
				}
			};
			Application.Run(new FormPowerTool());
		}
	}
}
