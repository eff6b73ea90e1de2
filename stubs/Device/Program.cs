// Stand-in for the serial-to-Ethernet devices on the network: plays one device for each model named, on UDP and TCP port 50001.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DeviceStub
{
    public static class Program
    {
        private const int Port = 50001;

        public static async Task Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Aufruf: dotnet run --project stubs/Device -- MODELL...");
                return;
            }
            // The address that the devices give for themselves (LI) and for the firmware upload.
            string address = Environment.GetEnvironmentVariable("DEVICE_ADDRESS") ?? "127.0.0.1";
            List<Device> devices = args.Select((model, i) => new Device(model, i + 1, address)).ToList();
            devices.ForEach(device => Console.WriteLine(device.Name + " auf Port " + Port));
            await Task.WhenAll(ServeUdp(devices), ServeTcp(devices));
        }

        private static async Task ServeUdp(List<Device> devices)
        {
            using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
            while (true)
            {
                try
                {
                    UdpReceiveResult request = await udp.ReceiveAsync();
                    List<string> lines = ReadRequest(request.Buffer, request.Buffer.Length, out _);
                    foreach (Device device in devices)
                    {
                        byte[] answer = device.Answer(lines, request.RemoteEndPoint, out TcpListener firmwareListener);
                        if (answer != null)
                        {
                            await udp.SendAsync(answer, answer.Length, request.RemoteEndPoint);
                        }
                        if (firmwareListener != null)
                        {
                            _ = ReceiveFirmware(device, firmwareListener);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Fehler: " + e.Message);
                }
            }
        }

        // A search over TCP reaches one device: the first that the request is for answers.
        private static async Task ServeTcp(List<Device> devices)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            while (true)
            {
                Socket client = await listener.AcceptSocketAsync();
                _ = HandleTcp(client, devices);
            }
        }

        private static async Task HandleTcp(Socket client, List<Device> devices)
        {
            using (client)
            {
                try
                {
                    byte[] buffer = new byte[65536];
                    int length = await client.ReceiveAsync(buffer, SocketFlags.None);
                    List<string> lines = ReadRequest(buffer, length, out int requestLength);
                    foreach (Device device in devices)
                    {
                        byte[] answer = device.Answer(lines, client.RemoteEndPoint, out TcpListener firmwareListener);
                        if (answer == null)
                        {
                            continue;
                        }
                        await client.SendAsync(answer, SocketFlags.None);
                        if (firmwareListener != null)
                        {
                            _ = ReceiveFirmware(device, firmwareListener);
                            // Bytes that follow the FW line on this connection are firmware too.
                            long count = length - requestLength + await CountUntilClosed(client);
                            if (count > 0)
                            {
                                firmwareListener.Stop();
                                Console.WriteLine(device.Name + ": Firmware empfangen, " + count + " Bytes");
                            }
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Fehler: " + e.Message);
                }
            }
        }

        private static async Task ReceiveFirmware(Device device, TcpListener firmwareListener)
        {
            try
            {
                using Socket socket = await firmwareListener.AcceptSocketAsync();
                firmwareListener.Stop();
                Console.WriteLine(device.Name + ": Firmware empfangen, " + await CountUntilClosed(socket) + " Bytes");
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Stopped: the firmware came on the request's own connection.
            }
        }

        // The program closes without reading the answer, so the end may come as a connection reset.
        private static async Task<long> CountUntilClosed(Socket socket)
        {
            byte[] buffer = new byte[4096];
            long count = 0;
            try
            {
                int bytes;
                while ((bytes = await socket.ReceiveAsync(buffer, SocketFlags.None)) > 0)
                {
                    count += bytes;
                }
            }
            catch (SocketException)
            {
            }
            return count;
        }

        // Splits a request into its lines, which end in CR LF; requestLength is where the bytes after an FW line begin.
        private static List<string> ReadRequest(byte[] data, int length, out int requestLength)
        {
            string text = Encoding.Latin1.GetString(data, 0, length);
            int fwLine = text.IndexOf("\r\nFW");
            int fwEnd = fwLine < 0 ? -1 : text.IndexOf("\r\n", fwLine + 2);
            requestLength = fwEnd < 0 ? length : fwEnd + 2;
            return text.Substring(0, requestLength).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
