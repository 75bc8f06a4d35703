/*
 * Checks that Configuration round-trips the server sets through its file and keeps the in-memory
 * list when a file cannot be loaded. Also checks that both the service's and the admin tool's
 * TcpRequest keep the echoed answer and return a refused connection.
 */
extern alias admin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using XProtectSyrovelService;
using Xunit;

namespace Tests
{
	public class RuleTests
	{
		[Fact]
		public void ConfigurationSavesAndLoadsTheSetsAndKeepsThemOnABadFile()
		{
			Support.SaveConfig(Support.Server("127.0.0.1", 7, 4), Support.Server("localhost", 30, 2));
			// Replaces the list so the asserts below pass only if Load refilled it from the file.
			Configuration.PropertySets = new List<PropertySet>();
			Assert.True(Configuration.Load());
			Assert.Equal(new[] { "127.0.0.1", "localhost" }, Configuration.PropertySets.ConvertAll(p => p.ServerAddress));
			Assert.Equal(30, Configuration.PropertySets[1].PollingIntervalSeconds);
			Assert.Equal(4, Configuration.PropertySets[0].RepetitionsNeeded);

			string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso", "XProtect System Watch", "config.xml");
			File.WriteAllText(file, "<PropertySet><ServerAddress>x</ServerAddress></PropertySet>");
			List<PropertySet> kept = Configuration.PropertySets;
			Assert.False(Configuration.Load());
			// A failed Load returns false and leaves the same list object in place, not an emptied
			// one.
			Assert.Same(kept, Configuration.PropertySets);
		}

		/// <summary>Both programs' own copies of TcpRequest.</summary>
		[Fact]
		public void TcpRequestKeepsTheAnswerAndReturnsARefusal()
		{
			int closedPort;
			using (Peer peer = new Peer())
			{
				byte[] request = { 1, 2, 3 };
				var serviceRequest = new TcpRequest("127.0.0.1", peer.Port);
				var adminRequest = new admin::XProtectSyrovelService.TcpRequest("localhost", peer.Port);
				Assert.Null(serviceRequest.Send(request));
				Assert.Null(adminRequest.Send(request));
				// Send returns null before the answer arrives, so this waits up to 50 × 100 ms for
				// both answers.
				for (int n = 0; n < 50 && (serviceRequest.Answer == null || adminRequest.Answer == null); n++)
					Thread.Sleep(100);
				Assert.Equal(request, serviceRequest.Answer);
				Assert.Equal(request, adminRequest.Answer);
				closedPort = peer.Port;
			}

			// The peer is disposed, so nothing listens on its port any more; Send returns the
			// refusal as a value instead of throwing it.
			Exception refused = new TcpRequest("127.0.0.1", closedPort).Send(new byte[] { 1 });
			Assert.Equal(SocketError.ConnectionRefused, Assert.IsType<SocketException>(refused).SocketErrorCode);
			refused = new admin::XProtectSyrovelService.TcpRequest("127.0.0.1", closedPort).Send(new byte[] { 1 });
			Assert.Equal(SocketError.ConnectionRefused, Assert.IsType<SocketException>(refused).SocketErrorCode);
		}
	}
}
