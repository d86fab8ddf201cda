using CA410;
using Common.ImageQuality.Enum;
using LangStrResource;
using LightGun;
using ProtocalLibComomon;
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of LightGunCommon, as a host uses it, with the probe stand-ins measuring METER_XYZ.
    /// </summary>
    public class LightGunCommonTests : HostTest
    {
        [Fact]
        public void SelectingAMeterConnectsItAt60Hz()
        {
            Select(LightGunEnum.CA410);

            Assert.True(common.Connect);
            Assert.Equal("已连接", common.LightStatusText);
            Assert.Equal(60, common.SelectSwitchHz.Value);
            Assert.True(CA410Common.Instance.IsConnected);

            // Reconnecting a connected meter keeps it connected.
            common.ResetLightGun.Execute(null);
            WaitFor(() => common.Isfinish);
            Assert.True(common.Connect);
            Assert.Equal("已连接", common.LightStatusText);
        }

        [Fact]
        public void ConnectingWithNoMeterAttachedFails()
        {
            Environment.SetEnvironmentVariable("METER_XYZ", null);

            Select(LightGunEnum.CS150);

            Assert.False(common.Connect);
            Assert.Equal("连接失败，请重连", common.LightStatusText);
        }

        [Theory]
        [InlineData(LightGunEnum.CA410)]
        [InlineData(LightGunEnum.CS150)]
        public void ReadGivesxyLv(LightGunEnum gun)
        {
            Select(gun);

            Assert.True(common.LightGunCommand.Read(out var value));
            // With the default light 41.24,21.26,1.93 the sum is 64.43, so x = 41.24/64.43 ≈
            // 0.6401, y = 21.26/64.43 ≈ 0.3300 and Lv = Y = 21.26.
            AssertMeasured(value, false);
        }

        [Fact]
        public void ReadXYZGivesXYZOnTheCA410AndIsUnsupportedOnTheCS150()
        {
            Select(LightGunEnum.CA410);
            Assert.True(common.LightGunCommand.ReadXYZ(out var value));
            AssertMeasured(value, true);

            Select(LightGunEnum.CS150);
            // The CS-150's Lvxy carries only Lv, x and y, so ReadXYZ fails and overwrites the
            // CA-410's result with null.
            Assert.False(common.LightGunCommand.ReadXYZ(out value));
            Assert.Null(value);
        }

        [Theory]
        [InlineData(LightGunEnum.CA410)]
        [InlineData(LightGunEnum.CS150)]
        public void SelectingAFrequencySwitchesIt(LightGunEnum gun)
        {
            Select(gun);
            var handedBack = new System.Collections.Generic.List<object>();
            common.ReturnChangeHz = item => handedBack.Add(item.Value);

            common.SelectSwitchHz = common.SwitchHz_Itemsource.First(item => item.Value.Equals(50));
            common.SelectSwitchHz = common.SwitchHz_Itemsource.First(item => item.Value.Equals(360));

            Assert.Equal(new object[] { 50 }, handedBack);
        }

        [Fact]
        public void CloseLightGunDisconnects()
        {
            Select(LightGunEnum.CA410);

            common.CloseLightGun.Execute(null);

            Assert.False(common.Connect);
            Assert.Equal("未连接", common.LightStatusText);
            Assert.False(CA410Common.Instance.IsConnected);

            // Blanking the text shows that closing an already closed meter still sets the
            // not-connected text.
            common.LightStatusText = "";
            common.CloseLightGun.Execute(null);
            Assert.Equal("未连接", common.LightStatusText);
        }

        [Fact]
        public void ALostCA410IsNoticedByItsWatcherAndReconnects()
        {
            Select(LightGunEnum.CA410);

            // The CA-410 must notice the loss without any read by the test, so the test only waits
            // for IsConnected to drop.
            Environment.SetEnvironmentVariable("METER_XYZ", null);
            WaitFor(() => !CA410Common.Instance.IsConnected);
            Assert.Equal("断开连接，请重连", common.LightStatusText);
            Assert.False(common.Connect);

            // The light is restored before the reset, because AutoConnect returns NoMeter while
            // METER_XYZ is unset.
            Environment.SetEnvironmentVariable("METER_XYZ", Light);
            common.ResetLightGun.Execute(null);
            WaitFor(() => common.Isfinish);
            Assert.Equal("已连接", common.LightStatusText);
            Assert.True(common.LightGunCommand.Read(out _));
        }

        [Fact]
        public void ALostCS150IsNoticedByItsNextReadAndReconnects()
        {
            Select(LightGunEnum.CS150);

            Environment.SetEnvironmentVariable("METER_XYZ", null);
            // The CS-150 notices a loss only through a failed call. ReadLatestData returns
            // KmNoMeter, and this one read must both fail and mark the meter disconnected.
            Assert.False(common.LightGunCommand.Read(out _));
            Assert.Equal("断开连接，请重连", common.LightStatusText);
            Assert.False(((ILingtGunable)common.LightGunCommand).IsConnected);

            Environment.SetEnvironmentVariable("METER_XYZ", Light);
            common.ResetLightGun.Execute(null);
            WaitFor(() => common.Isfinish);
            Assert.Equal("已连接", common.LightStatusText);
            Assert.True(common.LightGunCommand.Read(out _));
        }

        [Fact]
        public void ResetLightGunWithNoMeterChosenAsksForOne()
        {
            // A host's view model before any meter is chosen.
            var fresh = (LightGunCommon)Activator.CreateInstance(typeof(LightGunCommon), true);

            // A new instance rather than the singleton, so no meter is selected; a reset then only
            // asks for one and stays disconnected.
            fresh.ResetLightGun.Execute(null);

            Assert.Equal("请选择要连接的光枪...", fresh.LightStatusText);
            Assert.False(fresh.Connect);
        }

        [Fact]
        public void SelectingAnotherMeterClosesTheFirst()
        {
            Select(LightGunEnum.CA410);

            // Selecting the CS-150 has to close the CA-410 first. LightGunCommand then becomes the
            // CS-150 singleton itself, which the ILingtGunable cast in the CS-150 loss test relies
            // on.
            Select(LightGunEnum.CS150);

            Assert.False(CA410Common.Instance.IsConnected);
            Assert.True(CS150Common.Instance.IsConnected);
            Assert.Same(CS150Common.Instance, common.LightGunCommand);
        }

        [Fact]
        public void SwitchingTheLanguageClearsTheStatusAndTranslatesIt()
        {
            Select(LightGunEnum.CA410);

            // The switch clears the status text rather than translating it. The next status
            // change, here the close, is looked up in the embedded en.lang.
            ModeBase.SwitchLanguage("en");
            Assert.Equal("", common.LightStatusText);

            common.CloseLightGun.Execute(null);
            Assert.Equal("Not connected", common.LightStatusText);
        }
    }
}
