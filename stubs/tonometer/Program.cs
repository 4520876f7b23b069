// Stand-in for a Spec1 tonometer on USB: serves Spec1Simulator through socat, whose pty is linked as the serial device.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Stubs.Tonometer
{
    public static class Program
    {
        /// <summary>
        /// SimulatedTonometer.exe --link /dev/ttyUSB0 data.txt: answers requests on the link until
        /// ended; a reset takes the link down for about a second, as a rebooting device leaves USB.
        /// socat's other end is this program's pipe, so socat ends and removes the link with it.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "--link")
            {
                Console.Error.WriteLine("usage: SimulatedTonometer.exe --link /dev/ttyUSB0 data.txt");
                return 2;
            }
            var simulator = new Spec1Simulator(TonometerData.Load(args[2]));
            var reset = false;
            simulator.ResetRequested += () => reset = true;
            while (true)
            {
                reset = false;
                var socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,link={0},raw,echo=0 STDIO", args[1]))
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                while (!File.Exists(args[1]))
                {
                    if (socat.HasExited)
                        return 1;
                    Thread.Sleep(20);
                }
                Console.Error.WriteLine("up: " + args[1]);
                var input = socat.StandardOutput.BaseStream;
                var output = socat.StandardInput.BaseStream;
                for (byte[] request; !reset && (request = ReadFrame(input)) != null;)
                {
                    var reply = simulator.Answer(request);
                    output.Write(reply, 0, reply.Length);
                    output.Flush();
                }
                // Let the last reply go out; socat then ends on the closed pipe and removes the link.
                Thread.Sleep(100);
                output.Close();
                socat.WaitForExit();
                Console.Error.WriteLine("down: " + args[1]);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Reads one frame: '#', a length byte counting the whole frame, the command and its data.
        /// </summary>
        private static byte[] ReadFrame(Stream port)
        {
            int b;
            while ((b = port.ReadByte()) != '#')
                if (b < 0)
                    return null;
            var length = port.ReadByte();
            var frame = new byte[Math.Max(3, length)];
            frame[0] = (byte)'#';
            frame[1] = (byte)length;
            for (var i = 2; i < frame.Length; i++)
            {
                if ((b = port.ReadByte()) < 0)
                    return null;
                frame[i] = (byte)b;
            }
            return frame;
        }
    }
}
