using CA410;
using Common.ImageQuality.Enum;
using Common.Params;
using LangStrResource;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// LightGunCommon and the meters are singletons: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A host of LightGunCommon: each test starts with METER_XYZ set and the frequency switch
    /// shown, and ends with the meter disconnected and the default language.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// The light the meters measure: the caller's METER_XYZ, or this one.
        /// </summary>
        public static readonly string Light = Environment.GetEnvironmentVariable("METER_XYZ") ?? "41.24,21.26,1.93";

        protected readonly LightGunCommon common = LightGunCommon.Instance;

        protected HostTest()
        {
            Environment.SetEnvironmentVariable("METER_XYZ", Light);
            ConstValue.Instance.IsShowLightGunSwitchHz = true;
            common.ReturnChangeHz = null;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("METER_XYZ", Light);
            common.CloseLightGun.Execute(null);
            ModeBase.SwitchLanguage("zh-CN");
        }

        /// <summary>
        /// Asserts that value is what the meters measure of Light: X, Y, Z, or else x, y, Lv.
        /// </summary>
        protected static void AssertMeasured(Tuple<double, double, double> value, bool tristimulus)
        {
            var xyz = Light.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var expected = tristimulus ? xyz : new[] { xyz[0] / xyz.Sum(), xyz[1] / xyz.Sum(), xyz[1] };
            Assert.Equal(expected[0], value.Item1, 6);
            Assert.Equal(expected[1], value.Item2, 6);
            Assert.Equal(expected[2], value.Item3, 6);
        }

        protected void Select(LightGunEnum gun)
        {
            common.SelectlightGun = common.LightGunItemSource.First(item => (LightGunEnum)item.Value == gun);
            WaitFor(() => common.Isfinish, 20000);
        }

        protected static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            bool done;
            while (!(done = condition()) && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(20);
            Assert.True(done);
        }

        /// <summary>
        /// A private field of a driver, for what a host cannot see.
        /// </summary>
        protected static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
