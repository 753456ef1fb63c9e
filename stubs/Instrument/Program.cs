// A plain stand-in for the Wi-Fi station tester instrument, not the device itself: it answers the
// SCPI commands of the station panel over TCP on 127.0.0.1, with access points read from a file.
// Start: dotnet run --project stubs/Instrument -- <port> <access-points file>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Instrument
{
    class AccessPoint
    {
        public string SSID, Addr, Frequency, Channel, Password, Signal, BitRate, StationIP;
    }

    class Program
    {
        static List<AccessPoint> aps = new List<AccessPoint>();
        static AccessPoint connected;
        static string password = "";
        static Dictionary<string, int> settings = new Dictionary<string, int>
        {
            { "CONF:WLAN:PCNT", 4 }, { "CONF:WLAN:PWAIT", 1 }, { "CONF:WLAN:PTTL", 64 }, { "CONF:WLAN:TXP", 20 }
        };
        static string sep = ((char)26).ToString();

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Instrument <port> <access-points file>");
                return;
            }
            foreach (string line in File.ReadAllLines(args[1]).Where(l => l.Trim() != ""))
            {
                string[] f = line.Split(',');
                aps.Add(new AccessPoint { SSID = f[0], Addr = f[1], Frequency = f[2], Channel = f[3], Password = f[4],
                                          Signal = f[5], BitRate = f[6], StationIP = f[7] });
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Instrument stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                using (StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)))
                {
                    string cmd;
                    while ((cmd = reader.ReadLine()) != null)
                    {
                        string reply = Answer(cmd.Trim());
                        Console.WriteLine("> " + cmd + Environment.NewLine + "< " + reply.Replace(sep, " | "));
                        writer.Write(reply + "\n");
                        writer.Flush();
                    }
                }
            }
        }

        static string Answer(string cmd)
        {
            int space = cmd.IndexOf(' ');
            string head = space < 0 ? cmd : cmd.Substring(0, space);
            string arg = space < 0 ? "" : cmd.Substring(space + 1);

            switch (head)
            {
                case "INIT:WLAN:SCAN":
                    List<string> lines = new List<string> { "wlan0     Scan completed :" };
                    for (int i = 0; i < aps.Count; i++)
                    {
                        lines.Add("          Cell " + (i + 1).ToString("00") + " - Address: " + aps[i].Addr);
                        lines.Add("                    Frequency:" + aps[i].Frequency + " GHz (Channel " + aps[i].Channel + ")");
                        lines.Add("                    ESSID:\"" + aps[i].SSID + "\"");
                    }
                    return string.Join(sep, lines);
                case "SET:DEV:ATT":
                case "CONF:WLAN:SSID":
                    return "OK";
                case "CONF:WLAN:PW":
                    password = arg;
                    return "OK";
                case "INIT:WLAN:CONN":
                    AccessPoint ap = aps.FirstOrDefault(a => a.SSID == arg);
                    string pw = password;
                    password = "";
                    if (ap == null)
                        return "FAIL no access point " + arg;
                    if (ap.Password != "" && ap.Password != pw)
                        return "FAIL wrong password";
                    connected = ap;
                    return "OK ip " + ap.StationIP;
                case "READ:WLAN:STAT?":
                    return connected == null ? "OK wpa_state=DISCONNECTED" : "OK wpa_state=COMPLETED ssid=" + connected.SSID;
                case "READ:WLAN:LINK?":
                    if (connected == null)
                        return "Not connected.";
                    double mhz = double.Parse(connected.Frequency, CultureInfo.InvariantCulture) * 1000;
                    return "Connected to " + connected.Addr + " (on wlan0)" + sep + "\tSSID: " + connected.SSID + sep
                        + "\tfreq: " + Math.Round(mhz) + sep + "\tsignal: " + connected.Signal + " dBm" + sep
                        + "\ttx bitrate: " + connected.BitRate + " MBit/s";
                case "INIT:WLAN:DISC":
                    connected = null;
                    return "OK";
                case "CONF:WLAN:PCNT":
                case "CONF:WLAN:PWAIT":
                case "CONF:WLAN:PTTL":
                case "CONF:WLAN:TXP":
                    int value;
                    if (!int.TryParse(arg, out value))
                        return "ERR invalid value";
                    settings[head] = value;
                    return "OK";
                case "INIT:WLAN:PING":
                    return connected == null ? "FAIL not connected" : Ping(arg);
                default:
                    return "ERR unknown command";
            }
        }

        static string Ping(string address)
        {
            List<string> lines = new List<string>();
            int received = 0;
            try
            {
                using (Ping ping = new Ping())
                {
                    for (int i = 0; i < settings["CONF:WLAN:PCNT"]; i++)
                    {
                        PingReply reply = ping.Send(address, settings["CONF:WLAN:PWAIT"] * 1000, new byte[32],
                                                    new PingOptions(settings["CONF:WLAN:PTTL"], true));
                        if (reply.Status == IPStatus.Success)
                        {
                            received++;
                            lines.Add("Reply from " + address + ": time=" + reply.RoundtripTime + "ms");
                        }
                        else
                            lines.Add("Request timed out.");
                    }
                }
            }
            catch (Exception ex)
            {
                return "FAIL " + ex.GetBaseException().Message;
            }
            lines.Add(lines.Count + " packets transmitted, " + received + " received");
            return "OK " + string.Join(sep, lines);
        }
    }
}
