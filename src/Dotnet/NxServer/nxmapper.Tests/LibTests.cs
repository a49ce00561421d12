/*
 * xUnit checks of Lib: the hash format, IPv4 edge cases, and a send to a port where nothing
 * listens that must return without throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using NordazaLib;
using Xunit;

namespace nxmapper.Tests
{
    public class LibTests
    {
        [Fact]
        public void MD5HashIsLowerCaseHex()
        {
            Assert.Equal("9f9d51bc70ef21ca5c14f307980a29d8", Lib.MD5Hash("bob"));
        }

        [Fact]
        public void IsValidIPv4TakesOnlyFourDecimalPartsUpTo255()
        {
            Assert.True(Lib.IsValidIPv4("10.0.0.7"));
            Assert.True(Lib.IsValidIPv4("255.255.255.255"));
            // Null, a three-part address, a value over 255, IPv6, a host name and a trailing
            // newline must all be rejected.
            foreach (String ip in new String[] { null, "", "10.0.0", "256.1.1.1", "1.2.3.4.5", "server.local", "::1", "10.0.0.7\n" })
            {
                Assert.False(Lib.IsValidIPv4(ip), ip);
            }
        }

        [Fact]
        public void SockPrintLineToAClosedPortReturns()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener leaves that port closed,
            // so the connect is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Lib.SockPrintLine("127.0.0.1", port, "/LHU 10.0.0.7 x", 2000);
        }
    }
}
