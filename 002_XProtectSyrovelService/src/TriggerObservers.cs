using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Net;

namespace XProtectSyrovelService
{
	/// <summary>
	/// Sends one syslog line over TCP for each change of pins 1 to 4. With no trigger it runs as a
	/// connection test.
	/// </summary>
	public class TriggerObserverSyslog
	{
		protected TcpRequest _request = null;
		private Trigger _trigger = null;
		private string _address;
		private int _port = 1468;

		public TriggerObserverSyslog(Trigger trigger, string address, int port = 1468)
		{
			if (trigger != null)
			{
				_trigger = trigger;
				_trigger.PinChanged += OnPinChanged;
			}
			_address = address;
			_port = port;
		}

		~TriggerObserverSyslog()
		{
			if (_trigger != null)
			{
				_trigger.PinChanged -= OnPinChanged;
			}
		}

		public virtual void OnPinChanged(int pin, bool on)
		{
			// Pin 0, the overall summary raised by Trigger.PushPin, sends nothing here. So does
			// any pin outside 1 to 4.
			if (pin <= 0 || pin > 4)
				return;

			// Severity 2 (critical) for a fault, 5 (notice) when it clears.
			int theSeverity;
			if (on)
				theSeverity = 2;
			else
				theSeverity = 5;
			// The priority, facility 3 (daemon) times 8 plus the severity, goes between the angle
			// brackets of the header: on gives <26>, off gives <29>.
			int thePriority = 24 + theSeverity;

			DateTime theTimeStamp = DateTime.Now;
			string theHost = null;
			try
			{
				// The header names this machine, the sender. The server's address is only resolved,
				// with no reverse lookup, so an IP address always passes.
				System.Net.Dns.GetHostAddresses(_address);
				theHost = System.Net.Dns.GetHostName();
			}
			catch (Exception ex)
			{
				// In test mode a failure to resolve the address reaches the caller. Otherwise it is
				// traced and this change is not sent.
				if (_trigger == null)
					throw ex;
				Trace.WriteLine(ex.Message);
				return;
			}

			string head = string.Format("<{0}>{1} {2} Contoso System WatchService {3} - ",
				thePriority,
				theTimeStamp.ToString("MMM dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo),
				theHost,
				Process.GetCurrentProcess().Id);
			string note = string.Empty;

			if (on)
			{
				TriggerData newTriggerData = new TriggerData();
				// Pin 3 maps to 4 and pin 4 to 8, the same bit Trigger.Status uses. StatusString
				// then turns the bit into its message text.
				int bit = pin;
				if (pin == 3)
					bit = 4;
				else if (pin == 4)
					bit = 8;
				newTriggerData.StatusString = string.Format("{0}", bit);

				if (_trigger != null)
					note = string.Format("{0}: {1}", _trigger.XProtectServerName, newTriggerData.StatusString);
				else
					note = "TESTING XProtect";
			}
			else
			{
				TriggerData newTriggerData = new TriggerData();
				newTriggerData.StatusString = string.Format("{0}", 1 << (pin - 1));
				if (_trigger != null)
					note = string.Format("RESOLVED {0}: {1}", _trigger.XProtectServerName, newTriggerData.StatusString);
				else
					note = "TESTING XProtect";
			}

			List<byte> data = new List<byte>();
			data.AddRange(Encoding.ASCII.GetBytes(head));
			data.AddRange(Encoding.UTF8.GetBytes(note));
			// The newline ends the message for a syslog server that frames TCP lines (RFC 6587).
			data.Add((byte)'\n');
			_request = new TcpRequest(_address, _port);
			_request.Exception = _request.Send(data.ToArray());
		}
	}

	/// <summary>
	/// Switches one relay output per pin with a Modbus TCP single-output write. Unlike the syslog
	/// observer it also acts on pin 0.
	/// </summary>
	public class TriggerObserverAdam
	{
		protected TcpRequest _request = null;
		private Trigger _trigger = null;
		private string _address;
		private int _port = 502;

		public TriggerObserverAdam(Trigger trigger, string address, int port = 502)
		{
			if (trigger != null)
			{
				_trigger = trigger;
				_trigger.PinChanged += OnPinChanged;
			}
			_address = address;
			_port = port;
		}

		~TriggerObserverAdam()
		{
			if (_trigger != null)
			{
				_trigger.PinChanged -= OnPinChanged;
			}
		}

		public virtual void OnPinChanged(int pin, bool on)
		{
			byte[] a = new byte[] {
				0x00, 0x00,						// Transaction Identifier
				0x00, 0x00,						// Protocol Identifier (0 for ModBus)
				0x00, 0x06,						// Length field (6 bytes to follow)
				0x01,							// Unit Identifier
				0x05,							// Function code (write single output)
				0x00, 16,						// Destination Ref No
				0xFF, 0x00						// Output value (OFF/ON)
			};

			// The reference is 16 plus the pin, so pin 0 writes 16 and pin 2 writes 18.
			a[9] += (byte)pin;
			if (!on)
				a[10] = 0x00;
			_request = new TcpRequest(_address, _port);
			_request.Send(a);
		}

		public virtual void OnPinChanged(int pin, bool on, ref bool messageShown)
		{
			byte[] a = new byte[] {
				0x00, 0x00,						// Transaction Identifier
				0x00, 0x00,						// Protocol Identifier (0 for ModBus)
				0x00, 0x06,						// Length field (6 bytes to follow)
				0x01,							// Unit Identifier
				0x05,							// Function code (write single output)
				0x00, 16,						// Destination Ref No
				0xFF, 0x00						// Output value (OFF/ON)
			};

			a[9] += (byte)pin;
			if (!on)
				a[10] = 0x00;
			_request = new TcpRequest(_address, _port);
			_request.Send(a);
		}
	}

	/// <summary>
	/// Queues status lines for the admin tool, but only while the pipe is connected. Changes made
	/// while it is disconnected are covered by the ADD list sent on reconnect.
	/// </summary>
	public class TriggerObserverPipe
	{
		public TriggerObserverPipe(Trigger trigger, System.Collections.Queue queue)
		{
			_trigger = trigger;
			_trigger.PinChanged += OnPinChanged;
			_queue = queue;
		}

		~TriggerObserverPipe()
		{
			_trigger.PinChanged -= OnPinChanged;
		}

		public void OnPinChanged(int pin, bool on)
		{
			bool pipeIsOpen = ServiceSyrovel.PipeOpen;

			if (pipeIsOpen)
			{
				// Carries the whole status bitmask of the trigger, not only the changed pin.
				string line = string.Format("SET,{0},{1},{2}\n", _trigger.XProtectServerName, _trigger.Status, string.Empty);
				_queue.Enqueue(line);
			}
		}

		private static object _pipeLock = new object();
		private Trigger _trigger = null;
		private System.Collections.Queue _queue = null;
	}
}
