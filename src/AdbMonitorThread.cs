using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace ToolDemo
{
    /// <summary>
    /// Result of one ADB status read: ioSuccess is set once four status bytes arrived, okay when
    /// they spell OKAY, and message holds any diagnostic text that followed.
    /// </summary>
    public class AdbResponse
    {
        public bool ioSuccess;
        public bool okay;
        public bool timeout;
        public String message;

        public AdbResponse()
        {
            message = "";
        }
    }
    /// <summary>
    /// Shared state lives in the frame header fields and LogStr, so two operations running at once
    /// on one instance would overwrite each other's values.
    /// </summary>
    public class EC
    {
        private string ip = "127.0.0.1";
        private string port = "5037";
        private IPAddress serverIp;
        private int serverPort;
        private IPEndPoint iep;
        /// <summary>
        /// Holds the 16 framebuffer header bytes read as ASCII text after a capture, and is reset
        /// to empty by ExecuteCommand.
        /// </summary>
        public string LogStr = "";

        /// <summary>
        /// Filled from the framebuffer header by getFrameBuffer and read by ScreenCapture.
        /// </summary>
        private int size;
        private int bpp;
        private int width;
        private int hight;

        public EC()
        {
            serverIp = IPAddress.Parse(ip);
            serverPort = Convert.ToInt32(port);
            iep = new IPEndPoint(serverIp, serverPort);
        }

        public byte[] formRequest(string str)
        {
            // Prefixes the request with its length as four uppercase hex digits, e.g. "shell:ls"
            // (8 chars) becomes "0008shell:ls".
            string strRet = String.Format("{0:X4}{1}", str.Length, str);
            return Encoding.ASCII.GetBytes(strRet);
        }

        /**
         *	发送adb shell命令
         * @param strCommand		Request
         * @return 如果发送成功，返回True; 否则返回FALSE;
         */
        public bool ExecuteShellCommand(string strCommand)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect(iep);
            s.NoDelay = true;
            byte[] shellrequest, devrequest;
            string strRqst = "shell:" + strCommand;
            shellrequest = formRequest(strRqst);
            // The transport request must come first so that the server forwards the following
            // service request to that device.
            devrequest = formRequest("host:transport:1234567890ABCDEF");

            Thread.Sleep(1000);
            s.Send(devrequest);
            AdbResponse out_response = readAdbResponse(s, false);
            if (!out_response.okay)
            {
                s.Close();
                return false;
            }

            // The shell request goes only after the server accepted the transport, and the result
            // is just the OKAY status of this second reply; any command output is not read.
            s.Send(shellrequest);
            out_response = readAdbResponse(s, false);
            s.Close();
            return out_response.okay;
        }

        /**
         *	发送adb shell命令
         * @param strCommand		Request
         */
        public void ExecuteCommand(string strCommand)
        {
            LogStr = "";
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect(iep);
            s.NoDelay = true;
            byte[] shellrequest, devrequest;

            // Unlike ExecuteShellCommand, the string is sent as given with no "shell:" prefix, so
            // the caller must supply the full service name.
            shellrequest = formRequest(strCommand);
            devrequest = formRequest("host:transport:1234567890ABCDEF");

            Thread.Sleep(1000);
            s.Send(devrequest);
            AdbResponse out_response = readAdbResponse(s, false);
            if (!out_response.okay)
            {
                s.Close();
                throw new IOException("device () request rejected: " + out_response.message);
            }

            // No reply is read after this request; the socket closes right away and nothing
            // reports whether the device accepted it.
            s.Send(shellrequest);

            s.Close();
        }

        public Bitmap ScreenCapture()
        {
            // Each pixel of the legacy framebuffer is 16-bit little-endian RGB565.
            byte[] data = getFrameBuffer();
            // Width and height come from the header that getFrameBuffer just read.
            Bitmap bitmap = new Bitmap(width, hight);
            for (int y = 0; y < hight; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Each pixel takes two bytes in row order, e.g. with width 480 the pixel at
                    // x=1, y=2 starts at byte (2*480+1)*2 = 1922.
                    int pixel = BitConverter.ToUInt16(data, (y * width + x) * 2);
                    // Scales the 5-bit red and blue and 6-bit green fields to 0..255, e.g. 0xF800
                    // gives red 31*255/31 = 255, green 0, blue 0.
                    bitmap.SetPixel(x, y, Color.FromArgb((pixel >> 11) * 255 / 31, (pixel >> 5 & 63) * 255 / 63, (pixel & 31) * 255 / 31));
                }
            }
            return bitmap;
        }

        public byte[] getFrameBuffer()
        {
            //1-1 send ScreenCapture request
            byte[] shellrequest, devrequest, response;

            string shellString = "framebuffer:";
            shellrequest = formRequest(shellString);
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect(iep);
            s.NoDelay = true;
            devrequest = formRequest("host:transport:1234567890ABCDEF");
            Thread.Sleep(1000);
            s.Send(devrequest);
            AdbResponse out_response = readAdbResponse(s, false);
            if (!out_response.okay)
            {
                s.Close();
                throw new IOException("device () request rejected: " + out_response.message);
            }

            s.Send(shellrequest);
            //2 Read data
            out_response = readAdbResponse(s, false);
            // Fails on either a closed connection or a FAIL reply to the framebuffer request.
            if (!out_response.ioSuccess || !out_response.okay)
            {
                Console.WriteLine("ddms: ADB rejected shell command (): " + out_response.message);
                s.Close();
                throw new IOException("sad result from adb: " + out_response.message);
            }

            //3 receive screen capture protocol 
            response = new byte[16];
            byte[] request = new byte[1];
            int read = 0;
            while (true)
            {
                // Reads until all 16 header bytes arrive, since one Receive call may return fewer.
                int count = s.Receive(response, read, 16 - read, SocketFlags.None);
                if (count < 0)
                    break;
                if (count == 0)
                {
                    try
                    {
                        Thread.Sleep(25);

                    }
                    catch (Exception e)
                    {
                        continue;
                    }
                    break;
                }
                read += count;
                if (read < 16)
                    continue;

                LogStr = Encoding.ASCII.GetString(response);

                // Four 32-bit integers read with BitConverter at offsets 0, 4, 8 and 12: version,
                // byte size of the pixel data, width and height.
                int version = BitConverter.ToInt32(response, 0);
                size = BitConverter.ToInt32(response, 4);
                width = BitConverter.ToInt32(response, 8);
                hight = BitConverter.ToInt32(response, 12);
                break;
            }

            //4 receive screen capture data
            s.Send(request);
            Thread.Sleep(1000);
            // The buffer is sized from the header, and the loop below keeps reading until that
            // many bytes arrive or the connection stops giving data.
            response = new byte[size];
            read = 0;
            while (read < size)
            {
                int count = s.Receive(response, read, size - read, SocketFlags.None);
                if (count < 0)
                    break;
                if (count == 0)
                {
                    try
                    {
                        Thread.Sleep(25);
                    }
                    catch (Exception e)
                    {
                        continue;
                    }
                    break;
                }
                read += count;
            }

            s.Close();
            return response;
        }

        public bool isOkay(byte[] reply)
        {
            // Needs at least four bytes; compares them to the ASCII status OKAY.
            return (reply[0] == 'O' && reply[1] == 'K' && reply[2] == 'A' && reply[3] == 'Y');
        }

        public AdbResponse readAdbResponse(Socket chan, bool readDiagString)
        {
            /*
			 * The spec says the response looks like:
			 *
			 * 0 1 2 3 4 5 <length of errMsg>
			 * O K A Y
			 * F A I L <length of errMsg> <errMsg>
			 *
			 * "<length of errMsg>" is four hex digits in ASCII, the same
			 * format that formRequest writes.
			 */
            AdbResponse resp = new AdbResponse();
            byte[] reply = new byte[4];
            // A zero-byte read means the connection closed, and the response goes back with every
            // flag false.
            if ((chan.Receive(reply) == 0))
                return resp;

            resp.ioSuccess = true;

            if (isOkay(reply))
            {
                resp.okay = true;
            }
            else
            {
                // A status other than OKAY always has a length and message after it, so they are
                // read even if the caller did not ask.
                readDiagString = true;
                resp.okay = false;
            }

            if (readDiagString)
            {
                byte[] lenBuf = new byte[4];
                if ((chan.Receive(lenBuf) == 0))
                {
                    Console.WriteLine("ddms: Expected diagnostic string not found");
                    return resp;
                }

                String lenStr = Encoding.ASCII.GetString(lenBuf);

                int len;
                try
                {
                    // Parses the four ASCII hex digits, e.g. "000C" gives a 12-byte message.
                    len = Convert.ToInt32(lenStr, 16);
                }
                catch (Exception nfe)
                {
                    Console.WriteLine("ddms: Expected digits, got '" + lenStr
                            + "': " + lenBuf[0] + " " + lenBuf[1] + " "
                            + lenBuf[2] + " " + lenBuf[3]);
                    Console.WriteLine("ddms: reply was " + Convert.ToBase64String(reply));

                    // Keeps the status already read but leaves message empty.
                    return resp; // return what we have
                }

                byte[] msg = new byte[len];
                if ((chan.Receive(msg) == 0))
                {
                    Console.WriteLine("ddms: Failed reading diagnostic string, len=" + len);

                    return resp; // return what we have
                }

                resp.message = Encoding.ASCII.GetString(msg);
                Console.WriteLine("ddms: Got reply '" + Convert.ToBase64String(reply)
							+ "', diag='" + resp.message + "'");
            }

            return resp;
        }
    }
}
