/*
 * Races a socket connect against a timer, returning true if the connect finishes first, or closing
 * the socket and returning false if the timeout elapses first.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Net;

namespace JaldeTec;

// This is a workaround for the fact that Socket.ConnectAsync doesn't support a timeout parameter
public class TcpClientWithTimeout
{
    public static async Task<bool> ConnectAsync(Socket socket, IPEndPoint remoteEP, int timeoutMilliseconds)
    {
        using var cts = new System.Threading.CancellationTokenSource();

        Task connectTask = socket.ConnectAsync(remoteEP);
        Task delayTask = Task.Delay(timeoutMilliseconds, cts.Token);

        if (await Task.WhenAny(connectTask, delayTask) == connectTask)
        {
            cts.Cancel();

            // A connect that finished by failing rethrows its exception here instead of returning
            // true.
            await connectTask;

            return true;

        }
        else
        {
            // Closing the socket ends the connect attempt that is still pending.
            socket.Close();
            return false;

        }
    }
}
