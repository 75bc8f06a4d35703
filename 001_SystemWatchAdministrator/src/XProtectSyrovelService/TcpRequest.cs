using System;
using System.Net;
using System.Net.Sockets;

namespace XProtectSyrovelService
{
   /// <summary>
   /// Базовый класс для обмена данными по протоколу TCP/IP.
   /// </summary>
   public class TcpRequest
   {
      private string _hostname;
      private int _port;
      private Socket _socket = null;

      /// <summary>
      /// Ответ от сервера.
      /// </summary>
      public byte[] Answer { get; set; }
      /// <summary>
      /// Редкий случай, когда сервер закрыл соединение в момент обмена.
      /// </summary>
      public bool ForciblyClosed { get; set; }
      /// <summary>
      /// В случае любой возникшей ошибки, в эту переменную сохраняется стек запроса и код возникшей ошибки.
      /// </summary>
      public Exception Exception { get; set; }

      /// <summary>
      /// Конструктор класса.
      /// </summary>
      /// <param name="hostname">FQDN имя сервера или IP адрес.</param>
      /// <param name="port">Порт обмена данными (например, 7780).</param>
      public TcpRequest(string hostname, int port)
      {
         _hostname = hostname;
         _port = port;

         Answer = null;
         Exception = null;
         ForciblyClosed = false;
      }

      /// <summary>
      /// Отправка запроса на сервер.
      /// </summary>
      /// <param name="bytes">Передаваемый запрос.</param>
      /// <returns>Стек последней возникшей ошибки.</returns>
      public Exception Send(byte[] bytes)
      {
         IPAddress hostip = null;

         try
         {
            // A literal IP address is used as is. Parse throws on anything else, which sends the
            // name to DNS.
            hostip = IPAddress.Parse(_hostname);
         }
         catch
         {
            // Only the first IPv4 address is taken, and a host with none leaves hostip null.
            // Lookup errors are not caught here and propagate out of Send.
            var hostentry = Dns.GetHostEntry(_hostname);
            foreach (var item in hostentry.AddressList)
            {
               if (item.AddressFamily == AddressFamily.InterNetwork)
               {
                  hostip = item;
                  break;
               }
            }
         }

         if (hostip == null)
            return new Exception("Invalid address");

         try
         {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint endpoint = new IPEndPoint(hostip, _port);
            _socket.Connect(endpoint);

            byte[] buffer = new byte[2048];
            // The receive is posted before sending so the reply cannot arrive unobserved.
            // ReceiveCallback runs on another thread, usually after Send has returned.
            _socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None,
                               new AsyncCallback(ReceiveCallback), buffer);

            // 10000 ms, so a blocked send fails after 10 seconds.
            _socket.SendTimeout = 10000;
            _socket.Send(bytes, bytes.Length, SocketFlags.None);
         }
         catch (Exception outer)
         {
            // A failed connect or send leaves no socket open.
            if (_socket != null)
               _socket.Close();
            return outer;
         }

         return null;
      }

      private void ReceiveCallback(IAsyncResult ar)
      {
         byte[] buffer = (byte[])ar.AsyncState;

         try
         {
            // Answer keeps only the bytes received.
            Array.Resize(ref buffer, _socket.EndReceive(ar));
         }
         catch (SocketException sockEx)
         {
            Exception = sockEx;
            // A reset by the peer is flagged apart from other errors.
            if (sockEx.SocketErrorCode == SocketError.ConnectionReset)
               ForciblyClosed = true;
         }
         catch (Exception x)
         {
            Exception = x;
         }
         finally
         {
            _socket.Close();
            // Set last: a non-null Answer shows that the callback ran, even when it failed, and
            // that the reply or the Exception is in place.
            Answer = buffer;
         }
      }
   }
}
