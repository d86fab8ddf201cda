/*
 * Drives LightGunCommon from the command line. It picks the meter whose list value text matches
 * the first argument and selects it, then waits for Isfinish. It prints the x, y, Lv and X, Y, Z
 * readings and, given a second argument, selects the matching sync frequency; then it stops and
 * closes the meter. Each LightStatusText change is printed as it happens. The exit code is 2 for a
 * missing or unknown meter name, 1 for a failed connection and 0 otherwise.
 */
using CA410;
using Common.Params;
using System;
using System.Linq;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Plays the host: connects the meter named on the command line, reads it, switches its sync
    /// frequency and disconnects it, printing each status text on the way.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var common = LightGunCommon.Instance;
            // The value's ToString is compared, so the enum name CA410 matches, not its
            // description text CA-410; a missing or unmatched name leaves gun null.
            var gun = args.Length > 0 ? common.LightGunItemSource.FirstOrDefault(item => item.Value.ToString() == args[0]) : null;
            if (gun == null)
            {
                Console.WriteLine("usage: Example.exe CA410|CS150|CS2000|PR740 [sync frequency in Hz]");
                return 2;
            }
            // Set before any frequency is selected, because a chosen frequency is ignored while
            // this is false.
            ConstValue.Instance.IsShowLightGunSwitchHz = true;
            common.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(common.LightStatusText))
                    Console.WriteLine(common.LightStatusText);
            };
            common.SelectlightGun = gun;
            // Polls every 50 ms with no timeout; Connect is only meaningful once Isfinish is true.
            while (!common.Isfinish)
                Thread.Sleep(50);
            if (!common.Connect)
                return 1;

            Tuple<double, double, double> value;
            var read = common.LightGunCommand.Read(out value);
            Console.WriteLine(read ? $"Read True: x {value.Item1:F4}, y {value.Item2:F4}, Lv {value.Item3}" : "Read False");
            var readXYZ = common.LightGunCommand.ReadXYZ(out value);
            Console.WriteLine(readXYZ ? $"ReadXYZ True: X {value.Item1}, Y {value.Item2}, Z {value.Item3}" : "ReadXYZ False");
            if (args.Length > 1)
            {
                // The handler is set before SelectSwitchHz, so it is in place when the switch
                // reports back; per the tests it is called only for a frequency the meter accepts.
                common.ReturnChangeHz = item => Console.WriteLine("ReturnChangeHz: " + item.DispalyName);
                // A second argument that matches no item selects null.
                common.SelectSwitchHz = common.SwitchHz_Itemsource.FirstOrDefault(item => item.Value.ToString() == args[1]);
            }
            common.LightGunCommand.Stop();
            common.CloseLightGun.Execute(null);
            return 0;
        }
    }
}
