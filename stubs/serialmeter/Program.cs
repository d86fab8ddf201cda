// Stand-in for the CS-2000 and PR-740 meters: no device is behind it. It plays the meter named by its
// argument (cs2000 or pr740) on stdin/stdout, which stubs/meters.sh links to a pseudo-terminal, and
// measures the light of METER_XYZ (stubs/MeterLight.cs). With METER_XYZ unset it answers nothing.
// It speaks the part of each protocol that CS2000Common and PR740Common use.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MeterStubs
{
    internal static class Program
    {
        /// <summary>
        /// A partial command left unfinished this long is dropped, like a meter's input timeout.
        /// </summary>
        private const int InputTimeout = 500;

        private static readonly Stream output = Console.OpenStandardOutput();

        private static int Main(string[] args)
        {
            Func<string, string> meter;
            if (args.Length == 1 && args[0] == "cs2000")
                meter = new CS2000().Answer;
            else if (args.Length == 1 && args[0] == "pr740")
                meter = new PR740().Answer;
            else
            {
                Console.Error.WriteLine("usage: SerialMeter.exe cs2000|pr740");
                return 2;
            }

            // Bytes from stdin, -1 at its end.
            var received = new BlockingCollection<int>();
            Task.Run(() =>
            {
                var input = Console.OpenStandardInput();
                int b;
                while ((b = input.ReadByte()) != -1)
                    received.Add(b);
                received.Add(-1);
            });

            var command = new StringBuilder();
            while (true)
            {
                if (!received.TryTake(out var next, InputTimeout))
                {
                    command.Clear();
                    continue;
                }
                if (next == -1)
                    return 0;
                if (next == '\n')
                {
                    Reply(meter(command.ToString().TrimEnd('\r')));
                    command.Clear();
                    continue;
                }
                command.Append((char)next);
                // The PR-740's PHOTO comes with no line end.
                if (meter.Target is PR740 && command.ToString() == "PHOTO")
                {
                    Reply(meter("PHOTO"));
                    command.Clear();
                }
            }
        }

        /// <summary>
        /// Writes one reply line, ended by CR LF; nothing when there is no reply or no meter.
        /// </summary>
        public static void Reply(string reply)
        {
            if (reply == null || MeterLight.Read() == null)
                return;
            var bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
            lock (output)
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }

        public static string Text(double value) => value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Commands end in CR LF; replies start with OK00, or ER00 for an error.
    /// </summary>
    internal class CS2000
    {
        private bool remote;

        public string Answer(string command)
        {
            if (command == "RMTS,1")
            {
                remote = true;
                return "OK00";
            }
            if (!remote)
                return "ER00";
            switch (command)
            {
                case "RMTS,0":
                    remote = false;
                    return "OK00";
                case "MEAS,1":
                    // The measurement takes a second: OK00 with its seconds now, a bare OK00 when done.
                    Task.Delay(1000).ContinueWith(_ => Program.Reply("OK00"));
                    return "OK00,1";
                case "MEAS,0":
                case "SCMS,0":
                    return "OK00";
                case "MEDR,2,0,2":
                    var light = MeterLight.Read();
                    return light == null ? null : $"OK00,{Program.Text(light.x)},{Program.Text(light.y)},{Program.Text(light.Lv)}";
                default:
                    return "ER00";
            }
        }
    }

    /// <summary>
    /// PHOTO starts remote mode, before which nothing is answered; the other commands end in LF.
    /// Replies start with a code, 0000 for success. D1 reads Lv, x, y and D2 X, Y, Z.
    /// </summary>
    internal class PR740
    {
        private const string Error = "0001";
        private const int MeasureMilliseconds = 300;

        private bool remote;
        private Stopwatch measuring;

        public string Answer(string command)
        {
            if (command == "PHOTO")
            {
                remote = true;
                return " REMOTE MODE";
            }
            if (!remote)
                return null;
            switch (command)
            {
                case "I":
                    return "0000,PR-740";
                case "T1":
                case "T2":
                    measuring = Stopwatch.StartNew();
                    return null;
                case "P":
                    return measuring != null && measuring.ElapsedMilliseconds >= MeasureMilliseconds ? "0000" : Error;
                case "D1":
                case "D2":
                    var light = MeterLight.Read();
                    if (light == null)
                        return null;
                    return command == "D2"
                        ? $"0000,0,{Program.Text(light.X)},{Program.Text(light.Y)},{Program.Text(light.Z)}"
                        : $"0000,0,{Program.Text(light.Lv)},{Program.Text(light.x)},{Program.Text(light.y)}";
                case "A":
                    return "0000";
                case "Q":
                    remote = false;
                    return "0000";
            }
            float hz;
            if (command.StartsWith("SK") && float.TryParse(command.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out hz))
                return hz >= 0.5f && hz <= 240f ? "0000" : Error;
            return Error;
        }
    }
}
