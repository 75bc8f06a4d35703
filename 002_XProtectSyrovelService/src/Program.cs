using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.ServiceProcess;
using System.Text;

namespace XProtectSyrovelService
{
	static class Program
	{
		private enum Flags { None, Install, Uninstall, Desktop, Service };
		private enum RunFlags { Install, Uninstall, Desktop, Service };

		private static RunFlags _runflag = RunFlags.Service;
		private static Flags _flag = Flags.None;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			string[] args = Environment.GetCommandLineArgs();
			// args[0] is the program path (or the service host's) and is skipped. Only the second
			// character of an option counts, so "/install" acts as -i. The last of -i, -u and -x wins.
			foreach (string a in args.Skip(1))
			{
				if (a.Length > 1)
				{
					if (a[0] == '-' || a[0] == '/')
					{
						switch (a[1])
						{
							case 'I':
							case 'i': _runflag = RunFlags.Install; _flag = Flags.None; continue;
							case 'U':
							case 'u': _runflag = RunFlags.Uninstall; _flag = Flags.None; continue;
							case 'X':
							case 'x': _runflag = RunFlags.Desktop; _flag = Flags.None; continue;
							default: _flag = Flags.None; continue;
						}
					}
				}
				_flag = Flags.None;
			}

			if (_runflag == RunFlags.Install)
			{
				// InstallUtil gets this assembly's path followed by the arguments after the option
				// at position 1.
				string[] args2 = new string[args.Length - 1];
				AppDomain executionDomain = AppDomain.CreateDomain("execDom");

				Assembly asm = Assembly.GetExecutingAssembly();
				args2[0] = asm.Location;
				Array.Copy(args, 2, args2, 1, args.Length - 2);
				string s = typeof(object).Assembly.Location;
				// InstallUtil.exe is looked up in the folder of the core library, which is the
				// runtime directory.
				StringBuilder name = new StringBuilder(s.Substring(0, s.LastIndexOf("\\")));
				name.Append("\\InstallUtil.exe");

				Evidence evidence = new Evidence();
				executionDomain.ExecuteAssembly(name.ToString(), evidence, args2);
				return;
			}
			else if (_runflag == RunFlags.Uninstall)
			{
				string[] args2 = new string[args.Length];
				AppDomain executionDomain = AppDomain.CreateDomain("execDom");

				Assembly asm = Assembly.GetExecutingAssembly();
				args2[0] = "/u";
				args2[1] = asm.Location;
				Array.Copy(args, 2, args2, 2, args.Length-2);
				string s = typeof(object).Assembly.Location;
				StringBuilder name = new StringBuilder(s.Substring(0, s.LastIndexOf("\\")));
				name.Append("\\InstallUtil.exe");
				string str = "/u \"" + asm.Location + "\"";

				// Uninstall runs InstallUtil as a hidden separate process and waits for it before
				// looking for leftover processes.
				ProcessStartInfo theProcessStartInfo = new ProcessStartInfo(name.ToString(), str);
				theProcessStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				Process process = System.Diagnostics.Process.Start(theProcessStartInfo);
				process.WaitForExit();

				// Removal does not reliably terminate all processes
				try
				{
					foreach (Process P in System.Diagnostics.Process.GetProcesses())
					{
						// Only other processes named XProtectSyrovelService started from this file
						// are killed. Any exception, for example from reading MainModule, ends the
						// search silently.
						if (P.Id != Process.GetCurrentProcess().Id && P.ProcessName == "XProtectSyrovelService" && P.MainModule.FileName.StartsWith(asm.Location))
						{
							P.Kill();
						}
					}
				}
				catch (Exception)
				{
				}
			}
			else if (_runflag == RunFlags.Desktop)
			{
				// Runs without the service controller. Main returns while the polling and pipe
				// threads keep the process alive, and there is no stop path.
				ServiceSyrovel serviceAssist = new ServiceSyrovel();
				serviceAssist.OnStartP();
			}
			else if (_runflag == RunFlags.Service)
			{
				ServiceBase[] ServicesToRun = new ServiceBase[] { new ServiceSyrovel() };
				ServiceBase.Run(ServicesToRun);
			}
		}
	}
}
