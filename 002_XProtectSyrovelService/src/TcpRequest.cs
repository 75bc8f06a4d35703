/*
 * Sends one payload over a new TCP connection and captures a single reply in the background. Send
 * resolves the host to an IPv4 address, connects, posts one receive into a 2048-byte buffer, then
 * sends. Send returns the exception or null without waiting for the reply. ReceiveCallback later
 * stores the reply bytes or the error and closes the socket. A non-null Answer marks that it has
 * finished.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace XProtectSyrovelService
{
	public class TcpRequest
	{
		string _hostname;
		int _port;
		Socket _socket;

		public byte[] Answer { get; set; }
		public bool ForciblyClosed { get; set; }
		public Exception Exception { get; set; }

		public TcpRequest(string hostname, int port)
		{
			_hostname = hostname;
			_port = port;
			Answer = null;
			Exception = null;
			ForciblyClosed = false;
		}

		public Exception Send (byte[] bytes)
		{
			IPAddress ipaddress = null;

			try
			{
				// A literal address is used as is; anything else goes to DNS, and an exception
				// from that lookup reaches the caller.
				ipaddress = IPAddress.Parse(_hostname);
			}
			catch
			{
				IPHostEntry iphostent = System.Net.Dns.GetHostEntry(_hostname);
				foreach (IPAddress ia in iphostent.AddressList)
				{
					// Only IPv4 is taken because the socket is created for InterNetwork. A host
					// with only IPv6 addresses ends in "Invalid address".
					if (ia.AddressFamily == AddressFamily.InterNetwork)
					{
						ipaddress = ia;
						break;
					}
				}
			}

			if (ipaddress == null)
			{
				return new Exception("Invalid address");
			}

			try
			{
				_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				IPEndPoint iPEndPoint = new IPEndPoint(ipaddress, _port);
				_socket.Connect(iPEndPoint);
				byte[] answerBytes = new byte[2048];
				// The callback runs once: on the first data, when the peer closes (0 bytes), or on
				// an error.
				_socket.BeginReceive(answerBytes, 0, answerBytes.Length, SocketFlags.None, ReceiveCallback, answerBytes);

				// The 10-second send timeout applies only to the Send below, not to the connect
				// above.
				_socket.SendTimeout = 10000;
				_socket.Send(bytes, bytes.Length, SocketFlags.None);
			}
			catch (Exception ex)
			{
				// A failed connect or send leaves no socket open.
				if (_socket != null)
					_socket.Close();
				return ex;
			}
			return null;
		}

		private void ReceiveCallback(IAsyncResult ar)
		{
			byte[] answerBytes = (byte[])ar.AsyncState;
			try
			{
				// Answer keeps only the bytes received.
				Array.Resize(ref answerBytes, _socket.EndReceive(ar));
			}
			catch (SocketException ex)
			{
				this.Exception = ex;
				// A reset by the peer is flagged separately from other socket errors.
				if (ex.SocketErrorCode == SocketError.ConnectionReset)
					this.ForciblyClosed = true;
			}
			catch (Exception ex)
			{
				this.Exception = ex;
			}
			finally
			{
				_socket.Close();
				// Set last, so a non-null Answer shows that the reply or the Exception is in place,
				// also after a failed receive.
				Answer = answerBytes;
			}
		}
	}
}
