using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Xunit;

namespace ToolDemo.Tests
{
    // Every test that uses port 5037 stays in this class, so that none runs beside another.
    public class StandInTests
    {
        private static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private static readonly string png = Path.Combine(dir, "screen.png");

        static StandInTests()
        {
            // The accept thread is a background thread, so it never keeps the test run alive. If
            // port 5037 is already taken, listener.Start throws and every test here fails.
            AdbServer.Program.Start("1234567890ABCDEF", png);
        }

        // The stand-in answers OKAY before it runs the command, so its effect is awaited, bounded.
        private static string WaitForText(string path)
        {
            string text = "";
            // The shell's redirection creates the file before echo writes to it, so an empty read
            // keeps polling. After 10 s the empty string is returned and the assert fails.
            for (Stopwatch clock = Stopwatch.StartNew(); text == "" && clock.ElapsedMilliseconds < 10000; Thread.Sleep(50))
                text = File.Exists(path) ? File.ReadAllText(path) : "";
            return text;
        }

        [Fact]
        public void ExecuteShellCommandRunsTheCommand()
        {
            string file = Path.Combine(dir, "shell.txt");
            Assert.True(new EC().ExecuteShellCommand("echo 'it ran' > " + file));
            Assert.Equal("it ran\n", WaitForText(file));
        }

        [Fact]
        public void ExecuteCommandSendsTheServiceRequest()
        {
            string file = Path.Combine(dir, "command.txt");
            new EC().ExecuteCommand("shell:echo sent > " + file);
            Assert.Equal("sent\n", WaitForText(file));
        }

        [Fact]
        public void ScreenCaptureGivesTheDevicesScreen()
        {
            Bitmap screen = new Bitmap(480, 800);
            for (int y = 0; y < 800; y++)
                for (int x = 0; x < 480; x++)
                    screen.SetPixel(x, y, Color.FromArgb(x < 240 ? 255 : 0, y < 400 ? 255 : 0, (x + y) % 2 * 255));
            screen.Save(png, ImageFormat.Png);

            Bitmap captured = new EC().ScreenCapture();
            Assert.Equal(screen.Size, captured.Size);
            for (int y = 0; y < 800; y++)
                for (int x = 0; x < 480; x++)
                    Assert.Equal(screen.GetPixel(x, y), captured.GetPixel(x, y));
        }
    }
}
