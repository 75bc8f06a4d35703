/*
 * Checks how Trigger turns a status file and pushed pin changes into its Status bit mask, where
 * pin n sets bit n - 1. Also checks when Trigger raises PinChanged, including the extra events for
 * pin 0 and the pushes needed before a pin turns on.
 */
extern alias admin;
using System;
using System.Collections.Generic;
using XProtectSyrovelService;
using Xunit;

namespace Tests
{
	public class TriggerTests
	{
		/// <summary>What PropWindow's Test button runs, through the admin's own build.</summary>
		[Fact]
		public void TestingAServerReportsContactMissingStatusFileAndNoContact()
		{
			Support.WriteStatus("127.0.0.1", DateTime.UtcNow, "3,Camera,OK", "4,Disk,OK");
			Support.DeleteStatus("localhost");
			try
			{
				// A fresh all-OK file gives 0, a missing file sets pin 2 (value 2), and a name
				// that cannot resolve sets pin 1 (value 1).
				Assert.Equal(0, Poll("127.0.0.1"));
				Assert.Equal(2, Poll("localhost"));
				Assert.Equal(1, Poll("nohost.invalid"));
			}
			finally
			{
				Support.DeleteStatus("127.0.0.1");
			}
		}

		private static int Poll(string address)
		{
			var trigger = new admin::XProtectSyrovelService.Trigger(address, 1, 1);
			trigger.PollXProtectServer();
			return trigger.Status;
		}

		[Fact]
		public void StatusFileSetsSoftPinWhenStaleAndPinsThreeAndFourOnErr()
		{
			Trigger trigger = new Trigger("127.0.0.1", 1, 1);
			try
			{
				// A file dated a minute back sets only pin 2, despite its camera error.
				Support.WriteStatus("127.0.0.1", DateTime.UtcNow.AddMinutes(-1), "3,Camera,ERR");
				trigger.PollXProtectServer();
				Assert.Equal(2, trigger.Status);

				// Only the lines for pins 3 and 4 count, and "err: offline" and "ERROR" both count
				// as errors, giving 4 + 8 = 12.
				Support.WriteStatus("127.0.0.1", DateTime.UtcNow, "1,Hard,ERR", "2,Soft,ERR", "3,Camera,err: offline", "4,Disk,ERROR", "5,Other,ERR");
				trigger.PollXProtectServer();
				Assert.Equal(4 + 8, trigger.Status);

				Support.WriteStatus("127.0.0.1", DateTime.UtcNow, "3,Camera,OK", "4,Disk,ERR");
				trigger.PollXProtectServer();
				Assert.Equal(8, trigger.Status);

				// With no PinChanged handler.
				trigger.ResetAllPins();
				Assert.Equal(0, trigger.Status);
			}
			finally
			{
				Support.DeleteStatus("127.0.0.1");
			}
		}

		[Fact]
		public void PinZeroFollowsWhetherAnyPinIsOn()
		{
			Trigger trigger = new Trigger("127.0.0.1", 1, 1);
			List<string> changes = new List<string>();
			trigger.PinChanged += (pin, on) => changes.Add(pin + (on ? "+" : "-"));

			trigger.PushPin(3, true);
			trigger.PushPin(4, true);
			trigger.PushPin(3, false);
			trigger.PushPin(4, false);

			// Pin 0 rises right after the first pin's event and falls right after the last pin's
			// event.
			Assert.Equal(new[] { "3+", "0+", "4+", "3-", "4-", "0-" }, changes);
		}

		[Fact]
		public void APinTurnsOnAfterRepetitionsNeededPushes()
		{
			Trigger trigger = new Trigger("127.0.0.1", 1, 3);
			int changes = 0;
			trigger.PinChanged += (pin, on) => changes++;

			trigger.PushPin(2, true);
			trigger.PushPin(2, true);
			Assert.Equal(0, trigger.Status);
			Assert.Equal(0, changes);

			// The third push meets the 3 repetitions needed, so Status becomes 2 and two events
			// fire, for pin 2 and then pin 0.
			trigger.PushPin(2, true);
			Assert.Equal(2, trigger.Status);
			Assert.Equal(2, changes);
		}
	}
}
