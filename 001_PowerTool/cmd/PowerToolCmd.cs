using System;
using System.Linq;

namespace PowerTool
{
	/// <summary>
	/// PowerToolCmd.exe: the program started in its no-GUI run mode, as if /NOGUI were given.
	/// </summary>
	static class PowerToolCmd
	{
		[STAThread]
		static int Main(string[] args)
		{
			return Program.Main(new[] { "/NOGUI" }.Concat(args).ToArray());
		}
	}
}
