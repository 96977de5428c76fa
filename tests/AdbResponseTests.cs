/*
 * Checks how EC frames a request and how it parses one adb status reply. The replies come over a
 * real loopback connection on a port the OS picks, so these tests need nothing on port 5037.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ToolDemo.Tests
{
    public class AdbResponseTests
    {
        [Fact]
        public void FormRequestPutsHexLengthFirst()
        {
            // shell:ls is 8 characters, so the hex length prefix is 0008.
            Assert.Equal(Encoding.ASCII.GetBytes("0008shell:ls"), new EC().formRequest("shell:ls"));
        }

        // The peer sends reply, closes, and EC reads one status from a real loopback connection.
        private static AdbResponse Read(string reply)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Connect completes against the listen backlog before AcceptSocket is called, so
                // no second thread is needed.
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                using (Socket peer = listener.AcceptSocket())
                {
                    // Disposing the peer closes it, so after the reply EC reads end of stream.
                    peer.Send(Encoding.ASCII.GetBytes(reply));
                }
                listener.Stop();
                return new EC().readAdbResponse(client, false);
            }
        }

        [Fact]
        public void OkayIsOkay()
        {
            AdbResponse response = Read("OKAY");
            Assert.True(response.ioSuccess);
            Assert.True(response.okay);
        }

        [Fact]
        public void FailCarriesItsMessage()
        {
            // 0x14 is 20, the character count of device 'X' not found.
            AdbResponse response = Read("FAIL0014device 'X' not found");
            Assert.True(response.ioSuccess);
            Assert.False(response.okay);
            Assert.Equal("device 'X' not found", response.message);
        }

        [Fact]
        public void ClosedPeerIsNoResponse()
        {
            // With no bytes before the close, EC gets no status at all rather than a failed one.
            Assert.False(Read("").ioSuccess);
        }
    }
}
