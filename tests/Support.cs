using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using XProtectSyrovelService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// A TCP peer on 127.0.0.1 that plays the ADAM box or the syslog server: it keeps what each
	/// connection sends first and echoes it back, as a Modbus device answers a coil write.
	/// </summary>
	sealed class Peer : IDisposable
	{
		private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();

		public Peer()
		{
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

		private void Serve()
		{
			while (true)
			{
				TcpClient client;
				try { client = _listener.AcceptTcpClient(); }
				catch (Exception) { return; }
				using (client)
				{
					byte[] buffer = new byte[2048];
					int n = 0;
					try
					{
						NetworkStream stream = client.GetStream();
						stream.ReadTimeout = 2000;
						n = stream.Read(buffer, 0, buffer.Length);
						stream.Write(buffer, 0, n);
					}
					catch (Exception) { }
					_received.Add(buffer.Take(n).ToArray());
				}
			}
		}

		/// <summary>What the next connection sent, or null when none arrives in time.</summary>
		public byte[] Next(int milliseconds = 10000)
		{
			byte[] data;
			return _received.TryTake(out data, milliseconds) ? data : null;
		}

		public string NextText(int milliseconds = 10000)
		{
			byte[] data = Next(milliseconds);
			return data == null ? null : Encoding.UTF8.GetString(data);
		}

		public void Dispose()
		{
			_listener.Stop();
		}
	}

	static class Support
	{
		/// <summary>The Modbus "write single coil" frame that TriggerObserverAdam sends.</summary>
		public static byte[] Coil(int coil, bool on)
		{
			return new byte[] { 0, 0, 0, 0, 0, 6, 1, 5, 0, (byte)coil, (byte)(on ? 0xFF : 0), 0 };
		}

		/// <summary>Where MONO_IOMAP=all finds \\HOST\admin$\XProtectRecSrv\XpSyrovelStatus.csv.</summary>
		private static string StatusFile(string host)
		{
			return "/" + host + "/admin$/XProtectRecSrv/XpSyrovelStatus.csv";
		}

		public static void WriteStatus(string host, DateTime utc, params string[] pinLines)
		{
			string path = StatusFile(host);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string first = string.Format("Status,{0},{1},{2},{3},{4},{5}", utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second);
			File.WriteAllText(path, first + "\r\n" + string.Join("\r\n", pinLines) + "\r\n");
		}

		public static void DeleteStatus(string host)
		{
			File.Delete(StatusFile(host));
		}

		public static PropertySet Server(string address, int interval = 1, int repetitions = 1, Peer adam = null, Peer syslog = null)
		{
			return new PropertySet
			{
				ServerAddress = address,
				PollingIntervalSeconds = interval,
				RepetitionsNeeded = repetitions,
				TriggerAdamBox = adam != null,
				AdamBoxAddress = "127.0.0.1",
				AdamBoxPort = adam == null ? 0 : adam.Port,
				TriggerSyslogServer = syslog != null,
				SyslogServerAddress = "127.0.0.1",
				SyslogServerPort = syslog == null ? 0 : syslog.Port,
			};
		}

		public static void SaveConfig(params PropertySet[] sets)
		{
			Configuration.PropertySets = new List<PropertySet>(sets);
			Assert.Null(Configuration.Save());
		}

		/// <summary>Stops the service and gives its threads time to see Terminate.</summary>
		public static void Stop(ServiceSyrovel service)
		{
			service.OnStopP();
			Thread.Sleep(1500);
		}
	}
}
