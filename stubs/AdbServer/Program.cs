// Stand-in for the adb server on 127.0.0.1:5037 and one attached device, which can't be had here.
// Usage: mono AdbServer.exe <serial> <screen.png>. The device's shell is /bin/sh in this program's
// working directory, and its screen is the PNG as it is when the framebuffer is asked for.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AdbServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]).Join();
        }

        public static Thread Start(string serial, string png)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5037);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    Socket s = listener.AcceptSocket();
                    new Thread(() => Serve(new NetworkStream(s, true), serial, png)).Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return accept;
        }

        private static void Serve(NetworkStream stream, string serial, string png)
        {
            try
            {
                string request = Encoding.ASCII.GetString(ReadFully(stream, Convert.ToInt32(Encoding.ASCII.GetString(ReadFully(stream, 4)), 16)));
                Console.WriteLine("request: " + request);
                if (request.StartsWith("host:transport:"))
                {
                    if (request != "host:transport:" + serial)
                    {
                        Fail(stream, "device '" + request.Substring("host:transport:".Length) + "' not found");
                        return;
                    }
                    Write(stream, Encoding.ASCII.GetBytes("OKAY"));
                    Serve(stream, serial, png);
                }
                else if (request.StartsWith("shell:"))
                {
                    Write(stream, Encoding.ASCII.GetBytes("OKAY"));
                    ProcessStartInfo info = new ProcessStartInfo("/bin/sh", "-c '" + request.Substring("shell:".Length).Replace("'", "'\\''") + "'");
                    info.UseShellExecute = false;
                    info.RedirectStandardOutput = true;
                    using (Process shell = Process.Start(info))
                    {
                        string output = shell.StandardOutput.ReadToEnd();
                        shell.WaitForExit();
                        // Output is encoded as ASCII, so any non-ASCII character in the command's
                        // output reaches the client as '?', unlike adb, which passes shell output
                        // through unchanged.
                        Write(stream, Encoding.ASCII.GetBytes(output));
                    }
                }
                else if (request == "framebuffer:")
                {
                    Framebuffer(stream, png);
                }
                else
                {
                    // Every other request gets FAIL here, including host services such as
                    // host:version and host:devices that the real adb server answers.
                    Fail(stream, "unknown request '" + request + "'");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("connection ended: " + e.Message);
            }
            finally
            {
                stream.Close();
            }
        }

        // Legacy framebuffer: OKAY, a header of four little-endian Int32 (version 16, size, width,
        // height), then after one byte from the client, each pixel as little-endian RGB565.
        private static void Framebuffer(NetworkStream stream, string png)
        {
            using (Bitmap screen = new Bitmap(new MemoryStream(File.ReadAllBytes(png))))
            {
                int size = screen.Width * screen.Height * 2;
                byte[] pixels = new byte[size];
                for (int y = 0; y < screen.Height; y++)
                {
                    for (int x = 0; x < screen.Width; x++)
                    {
                        Color c = screen.GetPixel(x, y);
                        int pixel = (c.R >> 3) << 11 | (c.G >> 2) << 5 | c.B >> 3;
                        pixels[(y * screen.Width + x) * 2] = (byte)pixel;
                        pixels[(y * screen.Width + x) * 2 + 1] = (byte)(pixel >> 8);
                    }
                }
                MemoryStream header = new MemoryStream();
                header.Write(Encoding.ASCII.GetBytes("OKAY"), 0, 4);
                foreach (int field in new int[] { 16, size, screen.Width, screen.Height })
                    header.Write(BitConverter.GetBytes(field), 0, 4);
                Write(stream, header.ToArray());
                ReadFully(stream, 1);
                Write(stream, pixels);
            }
        }

        private static void Fail(NetworkStream stream, string message)
        {
            Write(stream, Encoding.ASCII.GetBytes(String.Format("FAIL{0:X4}{1}", message.Length, message)));
        }

        private static void Write(NetworkStream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        private static byte[] ReadFully(NetworkStream stream, int length)
        {
            byte[] data = new byte[length];
            for (int read = 0; read < length; )
            {
                int count = stream.Read(data, read, length - read);
                if (count == 0)
                    throw new EndOfStreamException("client closed the connection");
                read += count;
            }
            return data;
        }
    }
}
