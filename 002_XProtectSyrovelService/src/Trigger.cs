/*
 * Tracks the health of one server with four Pins (hard, soft, camera, disk; status bits 1, 2, 4,
 * 8) and reports changes through PinChanged. PollXProtectServer pings the host, then reads a
 * status CSV from its admin$ share and checks that file's UTC time stamp. It then applies the
 * per-pin lines of the file. Every result goes through PushPin, which debounces through the Pin.
 * PushPin raises PinChanged(i, up) when pin i switches and PinChanged(0, state) when the OR of all
 * pins switches. The service calls the poll from one thread per trigger, so handlers run on that
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;

namespace XProtectSyrovelService
{
	public class Trigger
	{
		private const bool REFRESH = true;
		private bool _hasValidValue;

		/// <summary>
		/// pin is 1 to 4 for a single pin and 0 for the summary of all pins.
		/// </summary>
		public delegate void PinChangedCallback(int pin, bool on);
		public event PinChangedCallback PinChanged;

		public Trigger(string srvAddr, int interval = 3, int repetitions = 2)
		{
			_XProtectServerName = srvAddr;
			_PollingInterval = interval;
			_RepetitionsNeeded = repetitions;

			// All pins share one threshold. With 2 repetitions, two failing polls in a row turn a
			// pin on, and two passing polls turn it off again.
			_Pins.Add(new Pin(_RepetitionsNeeded));  //1:hard
			_Pins.Add(new Pin(_RepetitionsNeeded));  //2:soft
			_Pins.Add(new Pin(_RepetitionsNeeded));  //4:camera
			_Pins.Add(new Pin(_RepetitionsNeeded));  //8:sdmmc/sd error
		}

		private string _XProtectServerName = string.Empty;
		public string XProtectServerName
		{
			set
			{
				_XProtectServerName = value;
			}
			get
			{
				return _XProtectServerName;
			}
		}

		private List<Pin> _Pins = new List<Pin>();

		private int _PollingInterval = 3;
		public int PollingInterval
		{
			set
			{
				_PollingInterval = value;
			}
			get
			{
				return _PollingInterval;
			}
		}

		private int _RepetitionsNeeded = 2;
		public int RepetitionsNeeded
		{
			set
			{
				_RepetitionsNeeded = value;
			}
			get
			{
				return _RepetitionsNeeded;
			}
		}

		/// <summary>
		/// Each stage that fails pushes its pin up and returns, so later pins keep their state for
		/// that poll.
		/// </summary>
		public void PollXProtectServer()
		{
			try
			{
				Ping pinger = null;

				PingOptions options = new PingOptions();
				options.DontFragment = true;

				string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
				byte[] buffer = Encoding.ASCII.GetBytes(data);
				int timeout = 400;

				try
				{
					pinger = new Ping();
					// 400 ms timeout with a 32-byte payload and DontFragment set.
					PingReply reply = pinger.Send(_XProtectServerName, timeout, buffer, options);
					if (reply.Status == IPStatus.Success)
					{
						// Machine answers: no hard error
						PushPin(1, false);
					}
					else
					{
						PushPin(1, true);
						return;
					}

				}
				catch (Exception ex)
				{
					Trace.WriteLine(string.Format("MiAS: Ping exception on {1}: {0}", ex.Message, _XProtectServerName));
					PushPin(1, true);
					return;
				}
				finally
				{
					if (pinger != null)
						pinger.Dispose();
				}

				// Reading the file through the admin$ share needs administrative rights on the
				// remote machine.
				string probePath = @"\\" + _XProtectServerName + @"\admin$\XProtectRecSrv\XpSyrovelStatus.csv";
				string s = string.Empty;

				try
				{
					s = System.IO.File.ReadAllText(probePath);
				}
				catch (Exception)
				{
					// Soft error i.e. network error or XProtectSyrovelService not running
					PushPin(2, true);
					return;
				}

				char[] CRLF = new char[2] { '\r', '\n' };
				// CR and LF are split separately, so CRLF endings leave empty entries. Their first
				// token fails TryParse and they are skipped.
				string[] lines = s.Split(CRLF);
				// Token 0 of the first line is ignored. Tokens 1 to 6 are year, month, day, hour,
				// minute and second in UTC.
				string[] tokens = lines[0].Split(',');

				try
				{
					// Validate time stamp
					int year = int.Parse(tokens[1]);
					int month = int.Parse(tokens[2]);
					int day = int.Parse(tokens[3]);
					int hour = int.Parse(tokens[4]);
					int minute = int.Parse(tokens[5]);
					int second = int.Parse(tokens[6]);
					DateTime remoteTime = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
					DateTime systemTime = DateTime.UtcNow;
					TimeSpan tspan = systemTime - remoteTime;
					double dtime = tspan.TotalSeconds;
					Trace.WriteLine(string.Format("MiAS: Timespan: {0} {1}", dtime, systemTime));
					// Time does not match -> soft error (server down or XProtectSyrovelService not running)
					bool sick = dtime > 5.0;
					PushPin(2, sick);
					if (sick)
						return;
				}
				catch (Exception ex)
				{
					Trace.WriteLine(string.Format("MiAS: Timestamp: {0}", lines[0]));
					Trace.WriteLine(string.Format("MiAS: Exception: {0}", ex.Message));
				}

				int line = 0;
				foreach (string txt in lines)
				{
					if (line > 0)
					{
						string[] tok = txt.Split(',');

						int nPin = -1;
						if (int.TryParse(tok[0], out nPin))
						{
							// Only pins 3 and 4 are taken from the file; pins 1 and 2 come from
							// the probe itself. A third field starting with "ERR" in any case
							// pushes the pin up, for example "3,x,Error". A line with fewer than
							// three fields throws, and the outer catch ends the loop.
							if (nPin > 2 && nPin <= _Pins.Count)
							{
								PushPin(nPin, tok[2].ToUpper().StartsWith("ERR"));
							}
						}
					}
					line++;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(string.Format("MiAS: Exception: {0}", ex.Message));
			}
		}

		public int Status
		{
			get
			{
				// With pins 2 and 3 on, the result is 2 + 4 = 6.
				int bits = 0;
				for (int i=0; i<_Pins.Count; i++)
				{
					if (_Pins[i].On)
					{
						switch(i)
						{
							case 0: bits += 1; break;
							case 1: bits += 2; break;
							case 2: bits += 4; break;
							case 3: bits += 8; break;
						}
					}
				}
				return bits;
			}
		}

		public void ResetAllPins()
		{
			// Every pin and the summary get an off event, whatever their previous state.
			for (int i = 1; i <= _Pins.Count; i++)
			{
				_Pins[i - 1].Reset();
				if (PinChanged != null)
					PinChanged(i, false);
			}
			if (PinChanged != null)
				PinChanged(0, false);
			_hasValidValue = false;
		}

		private bool OrAllPins
		{
			get
			{
				foreach (Pin pin in _Pins)
				{
					if (pin.On)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// i is 1-based, so PushPin(1, …) changes _Pins[0]. The summary state is read before the
		/// change so it can be compared afterwards.
		/// </summary>
		public void PushPin(int i, bool up)
		{
			bool current = OrAllPins;

			Pin pin = _Pins[i - 1];

			bool ok = false;
			if (up)
			{
				ok = pin.Increment();
			}
			else
			{
				ok = pin.Decrement();
			}

			if (ok && up)
			{
				_hasValidValue = true;
			}

			Trace.WriteLine(string.Format("MiAS: {3} Push pin {0} {1} to {4} returns {2}", i, up ? "up" : "down", ok, _XProtectServerName, pin.Value));

			// Events fire only when the Pin reports a switch, so repeated failures after the
			// threshold raise nothing.
			if (ok && PinChanged != null)
			{
				PinChanged(i, up);

				bool next = OrAllPins;
				// If pin 2 is already on and pin 3 turns on, the summary stays true and no pin-0
				// event is raised.
				if (next != current)
				{
					PinChanged(0, next);
				}
			}
		}
	}
}
