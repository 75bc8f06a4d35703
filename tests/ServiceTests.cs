using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using XProtectSyrovelService;
using Xunit;

namespace Tests
{
	/// <summary>The service's jobs, started as Program.Main starts them.</summary>
	public class ServiceTests
	{
		[Fact]
		public void RunsUnderTheServiceHostAndStopsOnKill()
		{
			using (Peer adam = new Peer())
			{
				// No status file: the soft pin (coil 18) turns on.
				Support.DeleteStatus("localhost");
				Support.SaveConfig(Support.Server("localhost", adam: adam));
				string lockFile = Path.Combine(Path.GetTempPath(), "XProtectSyrovelServiceTest.lock");
				File.Delete(lockFile);
				string exe = typeof(ServiceSyrovel).Assembly.Location;
				ProcessStartInfo start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0} -d:{1} {2}", lockFile, Path.GetDirectoryName(exe), exe));
				start.UseShellExecute = false;
				using (Process host = Process.Start(start))
				{
					try
					{
						Assert.Equal(Support.Coil(18, true), adam.Next(15000));
					}
					finally
					{
						Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
						Assert.True(host.WaitForExit(10000));
					}
				}
			}
		}

		[Fact]
		public void PollsEachServerAtItsOwnInterval()
		{
			using (Peer fast = new Peer())
			using (Peer slow = new Peer())
			{
				// Neither has a status file, so each raises its soft pin on its second poll.
				Support.DeleteStatus("127.0.0.1");
				Support.DeleteStatus("localhost");
				Support.SaveConfig(Support.Server("127.0.0.1", 1, 2, adam: fast), Support.Server("localhost", 10, 2, adam: slow));
				ServiceSyrovel service = new ServiceSyrovel();
				try
				{
					service.OnStartP();
					Assert.Equal(Support.Coil(18, true), fast.Next());
					Assert.Null(slow.Next(2000));
				}
				finally
				{
					Support.Stop(service);
				}
			}
		}
	}
}
