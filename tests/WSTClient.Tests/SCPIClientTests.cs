/*
 * Tests SCPIClient against a real loopback TcpListener. The first test plays the instrument on a
 * background task: it captures what the client sent and writes two newline-ended replies in one
 * write. The test then checks that Recv splits them at '\n' and keeps char 26 inside a reply. The
 * other tests check the failure paths, where Send without a connection, Connect to a closed port
 * and Recv from a silent peer each leave a non-empty ret_val.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace WSTClient.Tests
{
    public class SCPIClientTests
    {
        [Fact]
        public async Task CommandGoesOutWithNewlineAndReplyComesBackWhole()
        {
            // Port 0 lets the OS choose a free port, read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task<string> peer = Task.Run(() =>
            {
                using (TcpClient peerClient = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peerClient.GetStream();
                    byte[] buffer = new byte[64];
                    int read = stream.Read(buffer, 0, buffer.Length);
                    // Both replies go out in one write. Recv reads byte by byte and stops at the
                    // first '\n', so "next" stays in the stream for the second Recv.
                    byte[] reply = Encoding.ASCII.GetBytes("line1\u001aline2\nnext\n");
                    stream.Write(reply, 0, reply.Length);
                    return Encoding.ASCII.GetString(buffer, 0, read);
                }
            });

            SCPIClient client = new SCPIClient();
            string ret_val = "";
            Assert.True(client.Connect("127.0.0.1", port, ref ret_val));
            Assert.True(client.Send("READ:WLAN:LINK?", ref ret_val) > 0);
            Assert.Equal("line1\u001aline2", client.Recv(ref ret_val, 5));
            Assert.Equal("next", client.Recv(ref ret_val, 5));
            // The peer task returns only after writing the replies, and its result is the command
            // bytes from its single Read.
            Assert.Equal("READ:WLAN:LINK?\n", await peer);
            client.Close();
            listener.Stop();
        }

        [Fact]
        public void FailuresComeWithAMessage()
        {
            SCPIClient client = new SCPIClient();
            string ret_val = "";
            // Without a connection Send returns 0, not -1.
            Assert.Equal(0, client.Send("INIT:WLAN:DISC", ref ret_val));
            Assert.NotEqual("", ret_val);

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener leaves nothing accepting on the port, so the Connect below
            // fails.
            listener.Stop();
            ret_val = "";
            Assert.False(client.Connect("127.0.0.1", port, ref ret_val));
            Assert.NotEqual("", ret_val);
        }

        [Fact]
        public void RecvFromASilentPeerTimesOutWithAMessage()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            SCPIClient client = new SCPIClient();
            string ret_val = "";
            Assert.True(client.Connect("127.0.0.1", port, ref ret_val));
            using (TcpClient peerClient = listener.AcceptTcpClient())
            {
                // The accepted peer stays open but never writes, so Recv ends by its 1-second
                // timeout rather than by a closed connection.
                Assert.Equal("", client.Recv(ref ret_val, 1));
                Assert.NotEqual("", ret_val);
            }
            client.Close();
            listener.Stop();
        }
    }
}
