// Stand-in for one serial-to-Ethernet device that JaldeTec finds and configures: answers the program's requests from settings held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeviceStub
{
    public class Device
    {
        private readonly byte[] mac;
        private readonly string address;
        private readonly Dictionary<string, string> settings;

        public Device(string model, int number, string address)
        {
            // A MAC address holds no byte 0x0A or 0x0D, which would break the request's lines.
            mac = new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, (byte)(number < 0x0A ? number : number + 4) };
            this.address = address;
            settings = new Dictionary<string, string>()
            {
                ["MC"] = string.Join(":", mac.Select(b => b.ToString("X2"))), ["VR"] = "1.0", ["MN"] = model,
                ["UN"] = "0", ["ST"] = "0", ["IM"] = "0", ["OP"] = "1", ["CP"] = "0", ["DG"] = "0", ["RI"] = "10",
                ["LI"] = address, ["SM"] = "255.255.255.0", ["GW"] = "0.0.0.0", ["DS"] = "0.0.0.0",
                ["DH"] = model + "-" + number, ["LP"] = "4001", ["RP"] = "4001", ["RH"] = "0.0.0.0",
                ["BR"] = "12", ["DB"] = model == "CM12-NET" ? "3" : "1", ["PR"] = "0", ["SB"] = "0", ["FL"] = "0",
                ["IT"] = "0", ["PT"] = "10", ["PS"] = "512", ["PD"] = "0", ["TE"] = "0", ["SS"] = "0",
                ["NP"] = " ", ["SP"] = " ", ["NM"] = "0", ["DA"] = "1"
            };
        }

        public string Name
        {
            get { lock (settings) { return settings["DH"] + " (" + settings["MC"] + ")"; } }
        }

        // Returns the answer to a request, or null when the request is not for this device.
        // An FW line opens firmwareListener, on which the firmware is to be sent.
        public byte[] Answer(List<string> lines, EndPoint sender, out TcpListener firmwareListener)
        {
            firmwareListener = null;
            if (lines.Count < 2 || !lines[0].StartsWith("MA") || !lines[1].StartsWith("PW"))
            {
                return null;
            }
            byte[] requestedMac = Encoding.Latin1.GetBytes(lines[0].Substring(2));
            lock (settings)
            {
                string password = settings["SP"] == " " ? "" : settings["SP"];
                if (!(requestedMac.All(b => b == 0xFF) || requestedMac.SequenceEqual(mac)) || lines[1].Substring(2) != password)
                {
                    return null;
                }
                string name = Name;
                StringBuilder answer = new StringBuilder("MA" + Encoding.Latin1.GetString(mac) + "\r\nPW\r\n");
                List<string> changes = new List<string>();
                foreach (string line in lines.Skip(2))
                {
                    string code = line.Substring(0, 2);
                    string key = code == "SN" ? "SM" : code;
                    string value = "";
                    if (code == "FW")
                    {
                        firmwareListener = new TcpListener(IPAddress.Any, 0);
                        firmwareListener.Start();
                        value = address + ":" + ((IPEndPoint)firmwareListener.LocalEndpoint).Port;
                    }
                    else if (code != "SV" && code != "RT")
                    {
                        if (line.Length > 2)
                        {
                            settings[key] = line.Substring(2);
                            changes.Add(key + "=" + settings[key]);
                        }
                        value = settings.GetValueOrDefault(key, "");
                    }
                    answer.Append(code + value + "\r\n");
                }
                Console.WriteLine(name + " antwortet " + sender + (changes.Count > 0 ? ", gesetzt: " + string.Join(", ", changes) : ""));
                return Encoding.Latin1.GetBytes(answer.ToString());
            }
        }
    }
}
