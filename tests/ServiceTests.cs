/*
 * Runs the service under mono-service and in-process through OnStartP, then checks its effects on
 * ADAM and syslog peers and on the admin tool's pipe. Each test saves its own configuration first.
 * Support.Stop sits in finally so no service threads outlive the test.
 */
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
				// Runs mono-service in the foreground, writing its process id to the lock file and
				// running from the exe's folder. The lock file was deleted first, so the id read
				// later belongs to this run.
				ProcessStartInfo start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0} -d:{1} {2}", lockFile, Path.GetDirectoryName(exe), exe));
				start.UseShellExecute = false;
				using (Process host = Process.Start(start))
				{
					try
					{
						// Gives the host up to 15 seconds to start and make its first poll.
						Assert.Equal(Support.Coil(18, true), adam.Next(15000));
					}
					finally
					{
						// Signals the id from the lock file; the host must then exit within 10
						// seconds.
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
					// At a 10-second interval, the slow server cannot reach its second poll within
					// this 2-second window.
					Assert.Null(slow.Next(2000));
				}
				finally
				{
					Support.Stop(service);
				}
			}
		}

		[Fact]
		public void DesktopModeRaisesAlarmsForAFaultInTheStatusFile()
		{
			using (Peer adam = new Peer())
			using (Peer syslog = new Peer())
			{
				Support.SaveConfig(Support.Server("127.0.0.1", adam: adam, syslog: syslog));
				Support.WriteStatus("127.0.0.1", DateTime.UtcNow, "3,Camera,OK", "4,Disk,ERR");
				ServiceSyrovel service = new ServiceSyrovel();
				try
				{
					service.OnStartP();
					// Pin 4 (coil 20) turns on first, and then pin 0 (coil 16) rises because a pin
					// is now on.
					Assert.Equal(Support.Coil(20, true), adam.Next());
					Assert.Equal(Support.Coil(16, true), adam.Next());
					string line = syslog.NextText();
					Assert.StartsWith("<26>", line);
					Assert.EndsWith("127.0.0.1: Disk for recording video is full or defect. \n", line);
				}
				finally
				{
					Support.Stop(service);
				}

				// With the threads ended, a new fault is no longer seen.
				Support.WriteStatus("127.0.0.1", DateTime.UtcNow, "3,Camera,ERR", "4,Disk,OK");
				// A camera fault would turn on pin 3 (coil 19) if anything were still polling.
				Assert.Null(adam.Next(2500));
				Support.DeleteStatus("127.0.0.1");
			}
		}

		[Fact]
		public void FeedsTheAdminToolsPipe()
		{
			Support.SaveConfig(Support.Server("127.0.0.1"));
			// The test owns the pipe server; the started service must connect as the client within
			// 10 seconds.
			using (NamedPipeServerStream pipe = new NamedPipeServerStream("XProtectSyrovelServicePipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
			{
				ServiceSyrovel service = new ServiceSyrovel();
				try
				{
					service.OnStartP();
					IAsyncResult connecting = pipe.BeginWaitForConnection(null, null);
					Assert.True(connecting.AsyncWaitHandle.WaitOne(10000));
					pipe.EndWaitForConnection(connecting);

					StringBuilder text = new StringBuilder();
					byte[] buffer = new byte[4096];
					while (text.ToString().Split('\n').Length < 3)
					{
						IAsyncResult reading = pipe.BeginRead(buffer, 0, buffer.Length, null, null);
						Assert.True(reading.AsyncWaitHandle.WaitOne(10000));
						int n = pipe.EndRead(reading);
						Assert.True(n > 0);
						text.Append(Encoding.UTF8.GetString(buffer, 0, n));
					}
					string[] lines = text.ToString().Split('\n');
					Assert.Equal("RST", lines[0]);
					Assert.Matches(@"^ADD,127\.0\.0\.1,\d+$", lines[1]);
				}
				finally
				{
					Support.Stop(service);
				}
			}
		}
	}
}
