/*
 * Checks the bytes the two alarm observers send to local Peer listeners. The ADAM observer sends
 * one coil frame per pin change. The syslog observer sends one text line per change, but only for
 * pins 1 to 4. The timestamp test moves the process time zone so the local hour is 15, then
 * restores it.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using XProtectSyrovelService;
using Xunit;

namespace Tests
{
	public class ObserverTests
	{
		[Fact]
		public void AdamWritesTheCoilOfEachPin()
		{
			using (Peer adam = new Peer())
			{
				TriggerObserverAdam observer = new TriggerObserverAdam(null, "127.0.0.1", adam.Port);
				// Pin n maps to coil 16 + n, so pin 0 writes coil 16 and pin 4 writes coil 20;
				// each change opens its own connection, and Peer.Next returns them in order.
				for (int pin = 0; pin <= 4; pin++)
				{
					observer.OnPinChanged(pin, true);
					Assert.Equal(Support.Coil(16 + pin, true), adam.Next());
					observer.OnPinChanged(pin, false);
					Assert.Equal(Support.Coil(16 + pin, false), adam.Next());
				}

				// The overload with the ref flag must send the same frame as the plain one.
				bool messageShown = false;
				observer.OnPinChanged(2, true, ref messageShown);
				Assert.Equal(Support.Coil(18, true), adam.Next());
				observer.OnPinChanged(2, false, ref messageShown);
				Assert.Equal(Support.Coil(18, false), adam.Next());
			}
		}

		[Fact]
		public void SyslogLineCarriesTheSenderAndTheTimeInTheTwentyFourHourClock()
		{
			// A zone where it is now afternoon, so a 12-hour clock would show another hour.
			string zone = Environment.GetEnvironmentVariable("TZ");
			// Picks the zone that puts local time at 15:00. At 20 UTC the offset is 19, giving
			// Etc/GMT+5, which is five hours behind UTC; at 3 UTC the offset is 12, giving
			// Etc/GMT-12.
			int offset = (15 - DateTime.UtcNow.Hour + 24) % 24;
			Environment.SetEnvironmentVariable("TZ", offset > 12 ? "Etc/GMT+" + (24 - offset) : "Etc/GMT-" + offset);
			// Clears the cache so DateTime.Now reads the new TZ value.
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
					// Characters 4 to 18 hold the 15-character timestamp; either stamp taken
					// around the call is accepted in case the second ticks over.
					Assert.Contains(line.Substring(4, 15), new[] { before, Stamp() });
					Assert.Contains(" - 127.0.0.1: One or more cameras are out of order.", line);
					// The host field names this machine, the sender.
					Assert.Contains(" " + Dns.GetHostName() + " Contoso System WatchService ", line);

					before = Stamp();
					observer.OnPinChanged(3, false);
					line = syslog.NextText();
					Assert.StartsWith("<29>", line);
					Assert.Contains(line.Substring(4, 15), new[] { before, Stamp() });
					Assert.Contains(" - RESOLVED 127.0.0.1: One or more cameras are out of order.", line);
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

		[Fact]
		public void SyslogSendsNothingForPinsOutsideOneToFour()
		{
			using (Peer syslog = new Peer())
			{
				TriggerObserverSyslog observer = new TriggerObserverSyslog(new Trigger("127.0.0.1"), "127.0.0.1", syslog.Port);
				observer.OnPinChanged(0, true);
				observer.OnPinChanged(5, true);
				Assert.Null(syslog.Next(1000));
			}
		}

		[Fact]
		public void SyslogTestModeThrowsWhenTheHostDoesNotResolve()
		{
			TriggerObserverSyslog observer = new TriggerObserverSyslog(null, "nohost.invalid", 1468);
			Assert.Throws<SocketException>(() => observer.OnPinChanged(1, false));
		}
	}
}
