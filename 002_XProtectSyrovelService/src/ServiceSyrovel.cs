/*
 * Windows service that watches each configured server on its own thread and streams status to an
 * admin client over a named pipe. OnStart loads the configuration and builds one Trigger per
 * PropertySet. Each Trigger gets the optional ADAM and syslog observers and always a pipe observer
 * that feeds the shared static queue. The pipe thread connects as a client and sends RST, then one
 * ADD line per trigger. It then forwards queued SET lines until the pipe closes, and reconnects
 * after that. OnStop only sets Terminate, which every loop checks.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace XProtectSyrovelService
{
	public class ServiceSyrovel : ServiceBase
	{
		private List<Trigger> _triggers = new List<Trigger>();
		private bool Terminate = false;
		// Synchronized: the trigger threads enqueue while the pipe thread dequeues.
		public static System.Collections.Queue _queue = System.Collections.Queue.Synchronized(new System.Collections.Queue());
		private System.ComponentModel.IContainer components = null;

		public ServiceSyrovel()
		{
			InitializeComponent();
		}

		/// <summary>
		/// OnStart is protected, so this public wrapper lets the program run the service logic
		/// without the service controller.
		/// </summary>
		public void OnStartP()
		{
			OnStart(null);
		}

		public void OnStopP()
		{
			OnStop();
		}

		protected override void OnStart(string[] args)
		{
			// Clearing first means a repeated start does not poll the same server twice.
			_triggers.Clear();
			if (!Configuration.Load())
			{
				Trace.WriteLine("Could not load configuration");
				// Without a configuration no thread starts, not even the pipe thread.
				return;
			}

			foreach (PropertySet proset in Configuration.PropertySets)
			{
				// The observers are not stored. They stay reachable through their handlers on the
				// trigger's PinChanged event.
				Trigger trigger = new Trigger(proset.ServerAddress, proset.PollingIntervalSeconds, proset.RepetitionsNeeded);
				if (proset.TriggerAdamBox)
					new TriggerObserverAdam(trigger, proset.AdamBoxAddress, proset.AdamBoxPort);
				if (proset.TriggerSyslogServer)
					new TriggerObserverSyslog(trigger, proset.SyslogServerAddress, proset.SyslogServerPort);
				new TriggerObserverPipe(trigger, _queue);
				_triggers.Add(trigger);
			}

			foreach (Trigger trigger in _triggers)
			{
				Thread thread = new Thread(TriggerThread);
				// These threads are foreground threads by default, so they keep the process alive
				// until Terminate is set.
				thread.Start(trigger);
			}

			Thread pipeThread = new Thread(AdminPipeThread);
			pipeThread.Start();
		}

		protected override void OnStop()
		{
			// Trigger threads stop within about 100 ms once their current poll ends. The pipe
			// thread stops after its current wait.
			Terminate = true;
		}

		void TriggerThread(object o)
		{
			Trigger trigger = (Trigger)o;

			while (!Terminate)
			{
				trigger.PollXProtectServer();

				// PollingInterval seconds between polls, with Terminate checked every 100 ms.
				for (int i=0; i<trigger.PollingInterval * 10; i++)
				{
					if (Terminate)
						break;
					Thread.Sleep(100);
				}
			}
		}

		public static bool PipeOpen
		{
			get
			{
				// A peer that has gone away turns this false, which ends the forwarding loop and
				// stops TriggerObserverPipe from queuing.
				return _pipe != null && _pipe.IsConnected && _pipe.NumberOfServerInstances > 0;
			}
		}

		private static System.IO.Pipes.NamedPipeClientStream _pipe = null;

		private void AdminPipeThread()
		{
			bool connected = false;

			while (!Terminate)
			{
				try
				{
					Trace.WriteLine("MiAS: Try connect XProtectSyrovelServicePipe");

					if (_pipe == null)
					{
						// With only a pipe name, the client connects to a server on the local
						// machine.
						_pipe = new System.IO.Pipes.NamedPipeClientStream("XProtectSyrovelServicePipe");
					}

					// Waits up to 300 ms and throws TimeoutException on failure. The same instance
					// is then retried after a one-second pause.
					_pipe.Connect(300);
					connected = true;
				}
				catch (System.TimeoutException ex)
				{
					Trace.WriteLine("MiAS: AdminPipeThread timeout" + ex.Message);
					connected = false;
				}
				catch (Exception ex)
				{
					Trace.WriteLine("MiAS: AdminPipeThread exception" + ex.Message);
					connected = false;
				}

				if (!connected)
				{
					Thread.Sleep(1000);
					continue;
				}

				Trace.WriteLine("MiAS: XProtectSyrovelServicePipe connect ok");
				try
				{
					// RST goes first so the client can drop its old list before the ADD lines
					// rebuild it.
					PipeToAdmin("RST\n");

					// Initialise remote list
					foreach (Trigger trigger in _triggers)
					{
						// For example, a server with the soft and camera pins on is sent as
						// ADD,name,6.
						string line = string.Format("ADD,{0},{1}\n", trigger.XProtectServerName, trigger.Status);
						PipeToAdmin(line);
					}

					// Service change events
					while (!Terminate && PipeOpen)
					{
						if (_queue.Count > 0)
						{
							// Each queued line holds the status as it was when the pin changed,
							// not as it is now.
							string line = _queue.Dequeue() as string;
							PipeToAdmin(line);
						}
						else
							Thread.Sleep(300);
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(string.Format("MiAS: XProtectSyrovelServicePipe exception: {0}", ex.Message));
				}

				Trace.WriteLine("MiAS: XProtectSyrovelServicePipe disconnect.");

				// A new client instance is created on the next round.
				_pipe.Close();
				_pipe = null;
				GC.Collect();
				Thread.Sleep(1000);
			}

			Trace.WriteLine("MiAS: PipeThread ended.");
		}

		private void PipeToAdmin(string line)
		{
			Trace.WriteLine(string.Format("MiAS: PipeToAdmin {0}", line));
			byte[] buffer = Encoding.UTF8.GetBytes(line);
			// The bytes are sent as UTF-8 text, and the newline is the only framing. A failed
			// write throws and ends this connection through the surrounding catch.
			_pipe.Write(buffer, 0, buffer.Length);
			_pipe.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.ServiceName = "ContosoXProtectSyrovelService";
		}
	}
}
