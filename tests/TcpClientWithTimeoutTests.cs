/*
 * Checks TcpClientWithTimeout.ConnectAsync against loopback sockets in three cases: a listener
 * that is reachable gives true and a connected socket; a listener whose queue is full gives false
 * within the timeout and leaves the socket disposed; a port whose listener is already closed makes
 * the call throw SocketException. Each test binds to port 0 and disposes every socket it opened.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JaldeTec;
using Xunit;

namespace JaldeTec.Tests
{
    public class TcpClientWithTimeoutTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the tests read back through
        /// LocalEndPoint. No test ever calls Accept, so connections can only wait in the queue
        /// whose length backlog sets.
        /// </summary>
        private static Socket NewListener(int backlog)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Listen(backlog);
            return listener;
        }

        private static Socket NewClient()
        {
            return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        [Fact]
        public async Task ConnectsToListeningSocket()
        {
            using Socket listener = NewListener(10);
            using Socket client = NewClient();

            bool connected = await TcpClientWithTimeout.ConnectAsync(client, (IPEndPoint)listener.LocalEndPoint, 4000);

            Assert.True(connected);
            Assert.True(client.Connected);
        }

        [Fact]
        public async Task ReturnsFalseAndClosesSocketWhenNothingAcceptsInTime()
        {
            // A listener that never accepts: once its backlog is full, a further connect hangs.
            using Socket listener = NewListener(0);
            List<Socket> clients = new List<Socket>();
            bool connected = true;
            try
            {
                // Stops at the first false. The limit of 16 ends the loop even if the system
                // queues more connections than the backlog asks for. With 500 ms per try, the
                // hanging connect fails quickly.
                for (int i = 0; i < 16 && connected; i++)
                {
                    clients.Add(NewClient());
                    connected = await TcpClientWithTimeout.ConnectAsync(clients[i], (IPEndPoint)listener.LocalEndPoint, 500);
                }

                Assert.False(connected);
                // Available throws ObjectDisposedException on a disposed socket, so this asserts
                // that the timed-out socket was closed.
                Assert.Throws<ObjectDisposedException>(() => clients[clients.Count - 1].Available);
            }
            finally
            {
                // Disposes every client, including those that did connect, even when an assertion
                // fails.
                clients.ForEach(c => c.Dispose());
            }
        }

        [Fact]
        public async Task ThrowsWhenConnectionIsRefused()
        {
            IPEndPoint closedEndPoint;
            // Disposing the listener frees its port, so a connect to the remembered endpoint is
            // refused.
            using (Socket listener = NewListener(1))
            {
                closedEndPoint = (IPEndPoint)listener.LocalEndPoint;
            }
            using Socket client = NewClient();

            // A refusal is expected to surface as an exception, not as false as a timeout does.
            await Assert.ThrowsAsync<SocketException>(() => TcpClientWithTimeout.ConnectAsync(client, closedEndPoint, 4000));
        }
    }
}
