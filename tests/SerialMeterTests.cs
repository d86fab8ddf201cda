/*
 * Tests two serial light meter drivers through the shared view model `common` and its
 * LightGunCommand, together with the Select, Field, WaitFor and AssertMeasured helpers inherited
 * from HostTest. Most tests select a meter and then act on its driver. Replying wraps the receive
 * callback of the driver's SerialProtHelper, so a test can rewrite or drop each reply line before
 * the driver parses it. Tests that change the shared retry count or a callback put the old value
 * back in a finally block, so later tests start from the usual state.
 */
using CA410;
using Common.ImageQuality.CommonData;
using Common.ImageQuality.Enum;
using CoreHelper.SerialPortProgram;
using ProtocalLibComomon;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of the CS-2000 and PR-740 through LightGunCommon, with the stand-in meters of
    /// stubs/meters.sh on /dev/ttyUSB0 and /dev/ttyUSB1.
    /// </summary>
    public class SerialMeterTests : HostTest
    {
        public SerialMeterTests()
        {
            // The drivers probe every serial port: the machine's own must be covered (stubs/meters.sh).
            var mounts = File.ReadAllText("/proc/self/mountinfo");
            // Each /dev/ttyS* device must appear in this process's mountinfo, or every test fails
            // here before any driver probes the ports. The spaces around the path stop /dev/ttyS1
            // from matching /dev/ttyS10.
            Assert.All(Directory.GetFiles("/dev", "ttyS*"), port => Assert.Contains(" " + port + " ", mounts));
        }

        /// <summary>
        /// Reads the driver's private serialProtHelper field by reflection. The port checks and
        /// callback checks below all go through this helper.
        /// </summary>
        private static SerialProtHelper Helper(object driver) => Field<SerialProtHelper>(driver, "serialProtHelper");

        /// <summary>
        /// Runs act while the driver hears each reply of its meter as reply turns it (null: not at all).
        /// </summary>
        private static void Replying(object driver, Func<string, string> reply, Action act)
        {
            var helper = Helper(driver);
            // Keeps the original handler so the wrapper can forward to it and finally can restore
            // it. Without the restore, later tests would still get the rewritten replies.
            var heard = helper.RecvDataAction;
            helper.RecvDataAction = data =>
            {
                // The reply function sees the line without its trailing CR/LF, and the forwarded
                // text gets "\r\n" added back. For example, "OK00,1,2,3\r\n" reaches reply as
                // "OK00,1,2,3".
                var text = reply(Encoding.UTF8.GetString(data).TrimEnd('\r', '\n'));
                // Returning null swallows the reply completely, so the driver hears nothing for
                // that line.
                if (text != null)
                    heard(Encoding.UTF8.GetBytes(text + "\r\n"));
            };
            try
            {
                act();
            }
            finally
            {
                helper.RecvDataAction = heard;
            }
        }

        [Theory]
        [InlineData(LightGunEnum.CS2000)]
        [InlineData(LightGunEnum.PR740)]
        public void SelectingAMeterConnectsItAndReadGivesxyLv(LightGunEnum gun)
        {
            Select(gun);
            Assert.Equal("已连接", common.LightStatusText);

            Assert.True(common.LightGunCommand.Read(out var value));
            AssertMeasured(value, false);
        }

        [Fact]
        public void AnInfiniteCS2000ReadingIsMeasuredAgain()
        {
            Select(LightGunEnum.CS2000);
            var first = true;
            Tuple<double, double, double> value = null;

            // The first reading comes back out of range.
            Replying(CS2000Common.Instance, reply =>
            {
                // Only the first reply with four comma fields is replaced, and all other replies
                // pass through unchanged. Read can therefore succeed with measured values only by
                // measuring a second time.
                if (!first || reply.Split(',').Length != 4)
                    return reply;
                first = false;
                return "OK00,Infinity,Infinity,Infinity";
            }, () => Assert.True(common.LightGunCommand.Read(out value)));

            AssertMeasured(value, false);
        }

        [Theory]
        [InlineData(LightGunEnum.CS2000)]
        [InlineData(LightGunEnum.PR740)]
        public void ReadFailsInsteadOfHangingWhenTheMeterStopsAnswering(LightGunEnum gun)
        {
            Select(gun);
            var config = ImageQualityConstConfigValue.Instance;
            var retries = config.LightGunRetryTimes;
            // A single retry keeps the failing read short. The shared config keeps the original
            // count, which finally restores.
            config.LightGunRetryTimes = 1;
            try
            {
                Replying(common.LightGunCommand, reply => null, () =>
                {
                    // Read runs on a task, so a driver that hangs makes Wait(40000) return false
                    // instead of blocking the test run.
                    var read = Task.Run(() => common.LightGunCommand.Read(out _));
                    Assert.True(read.Wait(40000));
                    Assert.False(read.Result);
                });
            }
            finally
            {
                config.LightGunRetryTimes = retries;
            }
        }

        [Fact]
        public void PR740RepliesThatFailAreFailures()
        {
            // A driver that has not read yet.
            var pr740 = (PR740Common)Activator.CreateInstance(typeof(PR740Common), true);
            Assert.True(pr740.Init());
            try
            {
                // Any reply with a comma becomes "0001", and Read must return false for it. In the
                // next line, every reply becomes "ERROR" and SwitchHz must fail.
                Replying(pr740, reply => reply.Contains(",") ? "0001" : reply, () => Assert.False(pr740.Read(out _)));
                Replying(pr740, reply => "ERROR", () => Assert.False(pr740.SwitchHz(50)));
            }
            finally
            {
                pr740.Close();
            }
        }

        [Fact]
        public void ReadXYZGivesXYZOnThePR740AndNothingOnTheCS2000()
        {
            Select(LightGunEnum.PR740);
            Assert.True(common.LightGunCommand.ReadXYZ(out var value));
            AssertMeasured(value, true);

            Select(LightGunEnum.CS2000);
            Assert.False(common.LightGunCommand.ReadXYZ(out _));
        }

        [Theory]
        [InlineData(LightGunEnum.CS2000, 50, true)]
        [InlineData(LightGunEnum.PR740, 50, true)]
        [InlineData(LightGunEnum.PR740, 360, false)]
        public void SelectingAFrequencySwitchesIt(LightGunEnum gun, int hz, bool accepted)
        {
            Select(gun);
            object handedBack = null;
            // handedBack stays null unless ReturnChangeHz is invoked, so the PR740 row with 360
            // expects null.
            common.ReturnChangeHz = item => handedBack = item.Value;

            // Setting SelectSwitchHz starts the switch. The item is found by its boxed Value, so
            // First throws if hz is not in SwitchHz_Itemsource.
            common.SelectSwitchHz = common.SwitchHz_Itemsource.First(item => item.Value.Equals(hz));

            // The cast gives both branches of the conditional the type object, so a boxed int is
            // compared with the captured value.
            Assert.Equal(accepted ? (object)hz : null, handedBack);
        }

        [Fact]
        public void ThePR740ReadsOnAfterStop()
        {
            Select(LightGunEnum.PR740);

            common.LightGunCommand.Stop();

            Assert.True(common.LightGunCommand.Read(out _));
        }

        [Theory]
        [InlineData(LightGunEnum.CS2000)]
        [InlineData(LightGunEnum.PR740)]
        public void CloseLightGunClosesThePortAndAReconnectHearsEachReplyOnce(LightGunEnum gun)
        {
            Select(gun);
            var driver = common.LightGunCommand;

            common.CloseLightGun.Execute(null);

            Assert.Equal("未连接", common.LightStatusText);
            Assert.False(((ILingtGunable)driver).IsConnected);
            Assert.False(Helper(driver).SerialPort.IsOpen);

            Select(gun);
            // After the reconnect the receive delegate must have exactly one target. If the old
            // handler stayed attached, each reply would be handled twice.
            Assert.Single(Helper(driver).RecvDataAction.GetInvocationList());
        }

        [Fact]
        public void APR740ThatGoesIsNoticedByTheNextWriteAndReconnects()
        {
            Select(LightGunEnum.PR740);
            Assert.True(common.LightGunCommand.Read(out _));

            // Unplugs the meter: stubs/meters.sh starts its stand-in again after a moment.
            Process.Start("pkill", "-f \"SerialMeter.exe pr740\"").WaitForExit();
            // Polls until the helper's port reports closed, so the next Read runs against a port
            // that is gone.
            WaitFor(() => !Helper(PR740Common.Instance).SerialPort.IsOpen);

            Assert.False(common.LightGunCommand.Read(out _));
            Assert.Equal("断开连接，请重连", common.LightStatusText);
            Assert.False(PR740Common.Instance.IsConnected);

            // The reconnect runs in the background, so the command returns while it waits.
            common.ResetLightGun.Execute(null);
            // The status is checked right after Execute returns, while Isfinish is still false.
            Assert.Equal("正在重连，请稍后...", common.LightStatusText);
            Assert.False(common.Isfinish);
            // Runs ResetLightGun again on each poll until Connect becomes true, waiting up to
            // 30000 ms.
            WaitFor(() =>
            {
                common.ResetLightGun.Execute(null);
                return common.Connect;
            }, 30000);
            Assert.True(common.LightGunCommand.Read(out _));
        }

        [Theory]
        [InlineData(LightGunEnum.CS2000, "OK00,0.1,0.2,30", "OK00,0.3,0.4", 0.1, 0.2, 30)]
        [InlineData(LightGunEnum.PR740, "0000,0,30,0.1,0.2", "0000,0,40", 30, 0.1, 0.2)]
        public void ADataReplyIsStoredInFieldOrderAndAShortOneKeepsTheLastReading(LightGunEnum gun, string reply, string shortReply, double item1, double item2, double item3)
        {
            Select(gun);
            // After a reading, the data request is the last command sent.
            Assert.True(common.LightGunCommand.Read(out _));
            // Calls the parser directly without the port, and the checks read the result from the
            // private _collectValue field.
            Action<byte[]> analyData = gun == LightGunEnum.CS2000 ? (Action<byte[]>)CS2000Common.Instance.AnalyData : PR740Common.Instance.AnalyData;
            // On the CS-2000, "OK00,0.1,0.2,30" stores (0.1, 0.2, 30), the three values after the
            // status field. On the PR-740, "0000,0,30,0.1,0.2" stores (30, 0.1, 0.2), skipping the
            // two leading fields.
            var stored = Tuple.Create(item1, item2, item3);

            analyData(Encoding.UTF8.GetBytes(reply + "\r\n"));
            Assert.Equal(stored, Field<Tuple<double, double, double>>(common.LightGunCommand, "_collectValue"));

            // A reply with too few fields must leave the stored tuple as it was.
            analyData(Encoding.UTF8.GetBytes(shortReply + "\r\n"));
            Assert.Equal(stored, Field<Tuple<double, double, double>>(common.LightGunCommand, "_collectValue"));
        }
    }
}
