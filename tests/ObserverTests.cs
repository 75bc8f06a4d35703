using System;
using System.Globalization;
using System.Net.Sockets;
using XProtectSyrovelService;
using Xunit;

namespace Tests
{
	public class ObserverTests
	{
		[Fact]
		public void SyslogLineCarriesTheTimeInTheTwentyFourHourClock()
		{
			// A zone where it is now afternoon, so a 12-hour clock would show another hour.
			string zone = Environment.GetEnvironmentVariable("TZ");
			int offset = (15 - DateTime.UtcNow.Hour + 24) % 24;
			Environment.SetEnvironmentVariable("TZ", offset > 12 ? "Etc/GMT+" + (24 - offset) : "Etc/GMT-" + offset);
			TimeZoneInfo.ClearCachedData();
			try
			{
				using (Peer syslog = new Peer())
				{
					TriggerObserverSyslog observer = new TriggerObserverSyslog(new Trigger("127.0.0.1"), "127.0.0.1", syslog.Port);

					string before = Stamp();
					observer.OnPinChanged(3, true);
					string line = syslog.NextText();
					Assert.StartsWith("<26>", line);
					Assert.Contains(line.Substring(4, 15), new[] { before, Stamp() });
					Assert.Contains(" - 127.0.0.1: Disk for recording video is full or defect.", line);

					before = Stamp();
					observer.OnPinChanged(3, false);
					line = syslog.NextText();
					Assert.StartsWith("<29>", line);
					Assert.Contains(line.Substring(4, 15), new[] { before, Stamp() });
					Assert.Contains(" - RESOLVED 127.0.0.1: Disk for recording video is full or defect.", line);
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}

		private static string Stamp()
		{
			return DateTime.Now.ToString("MMM dd HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}
