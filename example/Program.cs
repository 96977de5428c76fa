// Plays EC's caller. Usage: mono Example.exe <shell command> <service request> <png to write>
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ToolDemo
{
    public class Example
    {
        public static int Main(string[] args)
        {
            EC ec = new EC();
            try
            {
                // What is printed is the value ExecuteShellCommand returns, which the tests treat
                // as a bool, not the shell's output.
                Console.WriteLine(ec.ExecuteShellCommand(args[0]));
                // args[1] must be a whole service request such as shell:..., and its result is
                // ignored.
                ec.ExecuteCommand(args[1]);
                Bitmap screen = ec.ScreenCapture();
                screen.Save(args[2], ImageFormat.Png);
                Console.WriteLine(screen.Width + "x" + screen.Height + " " + args[2]);
                return 0;
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
