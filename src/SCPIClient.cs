using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace WSTClient
{
    /// <summary>
    /// TCP link to the instrument: each SCPI command goes out ending in '\n', and each reply comes
    /// back ending in '\n'. Lines inside one reply are separated by char 26 and are kept as they are.
    /// </summary>
    public class SCPIClient
    {
        private TcpClient client;
        private NetworkStream stream;

        public bool Connect(string ip, int port, ref string ret_val)
        {
            Close();
            try
            {
                client = new TcpClient();
                client.Connect(ip, port);
                stream = client.GetStream();
                return true;
            }
            catch (Exception ex)
            {
                ret_val = ex.Message;
                Close();
                return false;
            }
        }

        public void Close()
        {
            if (stream != null)
                stream.Close();
            if (client != null)
                client.Close();
            stream = null;
            client = null;
        }

        public int Send(string scpi, ref string ret_val)
        {
            if (stream == null)
            {
                ret_val = "Not connected";
                return 0;
            }
            byte[] data = Encoding.UTF8.GetBytes(scpi + "\n");
            try
            {
                stream.Write(data, 0, data.Length);
                return data.Length;
            }
            catch (Exception ex)
            {
                ret_val = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Reads one reply up to its '\n' within timeout seconds. When no whole reply arrives in time,
        /// or the link is closed, it returns what arrived and sets ret_val to why.
        /// </summary>
        public string Recv(ref string ret_val, int timeout)
        {
            List<byte> reply = new List<byte>();
            if (stream == null)
            {
                ret_val = "Not connected";
                return "";
            }
            DateTime end = DateTime.Now.AddSeconds(timeout);
            byte[] one = new byte[1];
            try
            {
                while (true)
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !client.Client.Poll(left * 1000, SelectMode.SelectRead))
                    {
                        ret_val = "Timeout: no whole reply within " + timeout + " s";
                        break;
                    }
                    if (stream.Read(one, 0, 1) == 0)
                    {
                        ret_val = "The instrument closed the connection";
                        break;
                    }
                    if (one[0] == '\n')
                        break;
                    reply.Add(one[0]);
                }
            }
            catch (Exception ex)
            {
                ret_val = ex.Message;
            }
            return Encoding.UTF8.GetString(reply.ToArray());
        }
    }
}
