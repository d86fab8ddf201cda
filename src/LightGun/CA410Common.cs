/*
 * Wraps a colorimeter that is driven through the CASDK2 objects behind one shared instance. The
 * constructor reads the averaging mode and sync frequency from app settings. Init connects,
 * configures the device, runs a zero calibration when the probe reports it, and starts a
 * background loop that checks the link once a second. Read and ReadXYZ need a successful Init
 * first: they measure with retries and write into static result fields. Any lost link or exception
 * calls IsConnectedAction with false, clears IsConnected and disconnects. Close clears the flag
 * first so the monitor loop stops.
 */
using Nova.SampleFrameWork.Utilities;
using System;
using CA410.Properties;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration;
using ProtocalLibComomon;
using CommonData = Common.ImageQuality.CommonData;

namespace LightGun
{
    /// <summary>
    /// CA410所有功能类
    /// </summary>
    public class CA410Common: ILightGunCommand, ILingtGunable
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance and the SDK handles below
        /// are shared by every caller.
        /// </summary>
        public static CA410Common Instance = new CA410Common();

        /// <summary>
        /// These handles are filled in by Init and are null until then, so Read, ReadXYZ and
        /// SwitchHz test objCa or objProbe before they use them.
        /// </summary>
        private static CASDK2.CASDK2Ca200 objCa200;
        private static CASDK2.CASDK2Cas objCas;
        private static CASDK2.CASDK2Ca objCa;
        private static CASDK2.CASDK2Probes objProbes;
        private static CASDK2.CASDK2OutputProbes objOutputProbes;
        private static CASDK2.CASDK2Probe objProbe;
        private static CASDK2.CASDK2Memory objMemory;

        /// <summary>
        /// Missing or unparsable settings leave the field defaults, which are collectMode 0 and 60
        /// Hz.
        /// </summary>
        private CA410Common()
        {

            //读取亮度方式
            var strmode = ConfigurationManager.AppSettings["collectMode"];
            if (!string.IsNullOrEmpty(strmode))
            {
                int mode = 0;
                if (int.TryParse(strmode, out mode))
                    this.collectMode = mode;
            }
            //HZ
            var strF = ConfigurationManager.AppSettings["Frequency"];
            if (!string.IsNullOrEmpty(strF))
            {
                float f = 0;
                if (float.TryParse(strF, out f))
                    this.frequency = f > 240f || f < 0.5 ? 60f : f;
            }
        }

        /// <summary>
        /// 初始化光机
        /// </summary>
        /// <returns>false失败true成功</returns>
        public bool Init()
        {
            // Calling Init again while connected does nothing and does not apply changed settings.
            if (IsConnected)
                return true;
            objCa200 = new CASDK2.CASDK2Ca200();
            err = objCa200.AutoConnect();
            // A return code of 299 from AutoConnect is the only one that makes Init fail. Errors
            // from the later SDK calls are stored in err but are not checked.
            if (err == 299)
                return false;

            err = objCa200.get_SingleCa(ref objCa);

            err = objCa.get_Memory(ref objMemory);

            int SyncMode = 4;
            double freq = this.frequency;
            // collectMode 0 sets averaging mode 3, and any other value sets mode 1.
            int av = this.collectMode == 0 ? 3 : 1;
            int BrightUnit = 1;//cd/m2
            objCa.put_DisplayProbe("P1");
            objCa.put_SyncMode(SyncMode, freq);
            objCa.put_AveragingMode(av);
            objCa.put_BrightnessUnit(BrightUnit);
            err = objCa.get_SingleProbe(ref objProbe);
            objCa200.get_Cas(ref objCas);
            objCas.put_ChannelNO(1);
            objCa.put_DisplayMode(0);
            int iZeroCalStatus = 0;
            objProbe.get_ZeroCalStatus(ref iZeroCalStatus);
            // A zero calibration runs only when the status is 0 or 1.
            if ((iZeroCalStatus == 1) || (iZeroCalStatus == 0))
                objCa.CalZero();

            // The flag must be set before Task.Run, because the loop condition reads it and would
            // end at once if it were false.
            IsConnected = true;
            Task.Run(() =>
            {
                while (IsConnected)
                {

                    try
                    {
                        // The monitor calls AutoConnect once a second for as long as the device is
                        // connected.
                        var value = CheckConnectStatus();
                        // A lost connection notifies subscribers with false before disconnecting;
                        // an exception notifies them and ends the loop.
                        if (value != 0)
                        {
                            this.IsConnectedAction?.Invoke(false);
                            IsConnected = false;
                            objCa200.AutoDisconnect();
                            objCa200.DisconnectAll();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.IsConnectedAction?.Invoke(false);
                        IsConnected = false;
                        break;
                    }
                    // A failure can therefore take up to about a second to be noticed.
                    System.Threading.Thread.Sleep(1000);

                }
            });

            return true;

        }

        private int CheckConnectStatus()
        {
            // Only a return code of 403 counts as still connected. For example 403 gives 0, and 0
            // or 299 give 1.
            return objCa200.AutoConnect() == 403 ? 0 : 1;
        }

        /// <summary>
        /// Called with false on every disconnect path in Init, Read and ReadXYZ. It is never called
        /// with true.
        /// </summary>
        public Action<bool> IsConnectedAction { get; set; }


        public bool IsConnected { get; set; } = false;

        /// <summary>
        /// 读取亮度
        /// </summary>
        /// <param name="returnValueFun">求返回的值</param>
        /// <returns></returns>
        public bool Read(out Tuple<double, double, double> returnValueFun)
        {
            returnValueFun = null;
            try
            {
                if (!IsConnected)
                    return false;
                if ((objCa == null)||(objProbe == null))
                {
                    returnValueFun =  null;
                    return false;
                }
                // The link is checked again before measuring, so a drop is found before the
                // monitor loop gets to it.
                var result = CheckConnectStatus();
                if (result != 0)
                {
                    this.IsConnectedAction?.Invoke(false);
                    IsConnected = false;
                    objCa200.AutoDisconnect();
                    objCa200.DisconnectAll();
                    return false;
                }

                // Each attempt measures again. It stops at the first reading whose three values
                // are all finite, and pauses LightGunRetryDuring between attempts.
                for (int i = 0; i < CommonData.ImageQualityConstConfigValue.Instance.LightGunRetryTimes; i++)
                {
                    int measureResult = objCa.Measure();
                    // A failed measurement returns false but leaves the connection open, unlike
                    // the status check above.
                    if(measureResult != 0)
                    {
                        //测量失败
                        return false;
                    }
                    int Count = 0;
                    int dataID = 0;
                    //测量返回的数据量
                    objProbe.GetMeasurementRange(0, ref Count, ref dataID);
                    objProbe.get_sx(ref SX);
                    objProbe.get_sy(ref SY);
                    objProbe.get_Lv(ref Lv);
                    Console.WriteLine($"c:{Count},d:{dataID},lv:{Lv}");
                    if (!double.IsInfinity(SX) && !double.IsInfinity(SY) && !double.IsInfinity(Lv))
                    {
                        returnValueFun = new Tuple<double, double, double>(SX, SY, Lv);
                        return true;
                    }
                    Thread.Sleep(CommonData.ImageQualityConstConfigValue.Instance.LightGunRetryDuring);
                }
                // If every attempt gives an infinite value, those last values are still returned
                // with true. If the retry count is 0 or less the loop does not run, and the values
                // left in the static fields from an earlier call, or 0, are returned.
                returnValueFun = new Tuple<double, double, double>(SX, SY, Lv);
                return true;
            }
            catch (Exception ex)
            {
                // Any SDK exception is treated as a lost connection.
                this.IsConnectedAction?.Invoke(false);
                IsConnected = false;
                objCa200.AutoDisconnect();
                objCa200.DisconnectAll();
            }
            return false;
        }

        public bool ReadXYZ(out Tuple<double, double, double> returnValueFun)
        {
            returnValueFun = null;
            try
            {
                if (!IsConnected)
                    return false;
                if ((objCa == null) || (objProbe == null))
                {
                    returnValueFun = null;
                    return false;
                }
                // The link is checked here with GetDeviceStatus, which must return 0, not with
                // CheckConnectStatus as Read does.
                var result = objCa.GetDeviceStatus();
                if (result != 0)
                {
                    this.IsConnectedAction?.Invoke(false);
                    IsConnected = false;
                    objCa200.AutoDisconnect();
                    objCa200.DisconnectAll();
                    return false;
                }



                for (int i = 0; i < CommonData.ImageQualityConstConfigValue.Instance.LightGunRetryTimes; i++)
                {
                    if (objCa.Measure() != 0)
                        return false;
                    objProbe.get_X(ref X);
                    objProbe.get_Y(ref Y);
                    objProbe.get_Z(ref Z);

                    if ((!double.IsInfinity(X)) && (!double.IsInfinity(Y)) && (!double.IsInfinity(Z)))
                    {
                        returnValueFun = new Tuple<double, double, double>(X, Y, Z);
                        return true;
                    }
                    Thread.Sleep(CommonData.ImageQualityConstConfigValue.Instance.LightGunRetryDuring);
                }
                returnValueFun = new Tuple<double, double, double>(X, Y, Z);
                return true;
            }
            catch (Exception ex)
            {
                this.IsConnectedAction?.Invoke(false);
                IsConnected = false;
                objCa200.AutoDisconnect();
                objCa200.DisconnectAll();
            }
            return false;
        }
        /// <summary>
        /// These fields are static and shared by Read and ReadXYZ, so each call overwrites the
        /// values the other returns.
        /// </summary>
        private static int err = 0;
        private static double SX = 0, SY = 0, Lv = 0.0,X = 0,Y = 0,Z = 0.0;

        private int collectMode = 0;
        private float frequency = 60.0f;
        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {

        }

        /// <summary>
        /// 切换HZ
        /// </summary>
        /// <param name="hz"></param>
        public bool SwitchHz(float hz)
        {
            // Uses the same sync mode 4 as Init. The new rate is not saved to frequency, so a
            // later Init uses the configured value again.
            int Syncmode = 4;
            if (objCa != null)
            {
                // Returns true only when the SDK returns 0. Before Init, objCa is null and the
                // method returns false.
                if (objCa.put_SyncMode(Syncmode, hz) == 0)
                    return true;
                else
                    return false;
            }
            return false;
        }



        /// <summary>
        /// 关闭机器
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            try
            {
                // Clearing the flag first lets the monitor loop end on its next check, which comes
                // within its 1000 ms sleep, before the delay below finishes and the SDK is
                // disconnected.
                this.IsConnected = false;
                ThreadUtils.Delay(1500, 50);
                objCa200.AutoDisconnect();
                objCa200.DisconnectAll();
                return true;
            }
            catch (Exception e)
            {
                // If disconnecting throws, the state is still marked as disconnected.
                this.IsConnected = false;
                return false;
            }
        }



    }
}
