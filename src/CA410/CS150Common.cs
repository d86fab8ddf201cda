/*
 * Wraps a Konica Minolta light-measurement SDK instance as one shared CS150 light gun behind the
 * ILightGunCommand and ILingtGunable interfaces. Init connects, sets SERVO sync at 60 and resets
 * calibration channels, and only after the first two succeed does it set IsConnected, which Read
 * and SwitchHz both require. Read starts a measurement, polls until the device is no longer busy
 * and fetches the latest x, y and Lv, retrying while any value is infinite. A failed read or an
 * exception disconnects the SDK, clears IsConnected and reports false through IsConnectedAction,
 * so Init must run again before further reads.
 */
using Common.Log;
using LightGun;
using Nova.SampleFrameWork.Utilities;
using ProtocalLibComomon;
using System;

namespace CA410
{
   public  class CS150Common:ILightGunCommand,ILingtGunable
    {
        /// <summary>
        /// The single shared instance; the private constructor keeps other code from creating a
        /// second wrapper around the same SDK object.
        /// </summary>
        public static CS150Common Instance = new CS150Common();

        /// <summary>
        /// Taken from the SDK's GetInstance when the singleton is built, and fetched again at the
        /// start of every Init.
        /// </summary>
        Konicaminolta.LightColorMISDK sdk = Konicaminolta.LightColorMISDK.GetInstance();
        private CS150Common() { }

        public Action<bool> IsConnectedAction
        {
            get; set;
        }

        /// <summary>
        /// Set true only at the end of a successful Init and cleared by Close and by read failures;
        /// Read and SwitchHz return false while it is false.
        /// </summary>
        public bool IsConnected { get; set; }

        public bool Close()
        {
            try
            {
                // The flag is cleared before the delay and the disconnect, and again in the catch,
                // so the wrapper counts as disconnected even when DisConnect throws and Close
                // returns false.
                IsConnected = false;
                ThreadUtils.Delay(1500);
                 sdk.DisConnect();
                return true;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                return false;
            }
        }
        /// <summary>
        /// （重新）初始化光枪
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            sdk = Konicaminolta.LightColorMISDK.GetInstance();
            var result = sdk.Connect();
            if (result.errorCode != Konicaminolta.ErrorDefine.KmSuccess)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "连接CS150光枪失败。"});
                return false;
            }

            // Sync is fixed to SERVO at 60 here, and SwitchHz later changes only the frequency; a
            // failure returns false before IsConnected is set.
            result = sdk.SetSyncMode(new Konicaminolta.MeasurementFrequency { SyncMode = Konicaminolta.SyncMode.SERVO, Frequency = 60 });
            if (result.errorCode != Konicaminolta.ErrorDefine.KmSuccess)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "设置150光枪同步60hz失败。" });
                return false;
            }

            //初始化所有通道未校准
            result = sdk.SetCalibrationCh(0, 0);
            // Unlike the two steps above, a failure here is only logged and Init still reports
            // success.
            if (result.errorCode != Konicaminolta.ErrorDefine.KmSuccess)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "初始化CS150光枪通道失败。" });
            }
            IsConnected = true;
            return true;
        }


        /// <summary>
        /// 读取x,y,Lv
        /// </summary>
        /// <param name="returnValueFun"></param>
        /// <returns></returns>
        public bool Read(out Tuple<double, double, double> returnValueFun)
        {
            returnValueFun = null;
            try
            {
                if (!IsConnected)
                    return false;

                if (sdk == null)
                {
                    returnValueFun = null;
                    return false;
                }
                // Starts at zeros, so if LightGunRetryTimes is 0 or negative the loop is skipped
                // and Read returns true with (0, 0, 0).
                Konicaminolta.Lvxy lvxy = new Konicaminolta.Lvxy(0, 0, 0,0);
                for (int i = 0; i < Common.ImageQuality.CommonData.ImageQualityConstConfigValue.Instance.LightGunRetryTimes; i++)
                {
                    // A failed Measure or PollingMeasurement is only logged and the attempt goes
                    // on; only a failed ReadLatestData ends the read.
                    var retMsg = sdk.Measure();
                    if (retMsg.errorCode != Konicaminolta.ErrorDefine.KmSuccess)
                    {
                        LogHelper.WriteLog(new MsgInfo() { Content = "初始化CS150光枪Measure失败。" });
                    }
                    Konicaminolta.MeasStatus MeasStatus;
                    // Polls with no pause and no limit until the status is no longer BUSY.
                    do
                    {
                        retMsg = sdk.PollingMeasurement(out MeasStatus);
                        if (retMsg.errorCode != Konicaminolta.ErrorDefine.KmSuccess)
                        {
                            LogHelper.WriteLog(new MsgInfo() { Content = "初始化CS150光枪Measure失败。" });
                        }
                    } while (MeasStatus == Konicaminolta.MeasStatus.BUSY);

                    retMsg = sdk.ReadLatestData(lvxy);
                    if (retMsg.errorCode != Konicaminolta.ErrorDefine.KmSuccess)
                    {
                        // A failed fetch notifies the owner, clears the flag and disconnects, so
                        // the caller must run Init before the next Read.
                        IsConnectedAction?.Invoke(false);
                        IsConnected = false;
                        sdk.DisConnect();
                        LogHelper.WriteLog(new MsgInfo() { Content = "读取CS150光枪值失败。"});
                        return false;
                    }
                    // An infinite component makes the sample invalid: the loop waits
                    // LightGunRetryDuring and measures again.
                    if (!double.IsInfinity(lvxy.x) && !double.IsInfinity(lvxy.y) && !double.IsInfinity(lvxy.Lv))
                    {
                        returnValueFun = new Tuple<double, double, double>(lvxy.x, lvxy.y, lvxy.Lv);
                        return true;
                    }
                    System.Threading.Thread.Sleep(Common.ImageQuality.CommonData.ImageQualityConstConfigValue.Instance.LightGunRetryDuring);
                }
                // After the last retry the final sample is returned with true even if it still
                // holds an infinity, e.g. with LightGunRetryTimes = 3 and three infinite readings,
                // the third reading is returned.
                returnValueFun = new Tuple<double, double, double>(lvxy.x, lvxy.y, lvxy.Lv);
                return true ;
            }
            catch (Exception ex)
            {
                // Any exception takes the same path as a failed fetch: notify, clear the flag,
                // disconnect.
                IsConnectedAction?.Invoke(false);
                IsConnected = false;
                sdk.DisConnect();
                LogHelper.WriteLog(new MsgInfo() { Content = "读取CS150光枪异常：" + ex.Message });
                return false;
            }
        }

        public bool ReadXYZ(out Tuple<double, double, double> returnValueFun)
        {
            // Logs that XYZ reading is not supported on this gun and always fails with a null
            // result.
            LogHelper.WriteLog(new MsgInfo(){Content = "读取CS150光枪XYZ暂不支持"});
            returnValueFun = null;
            return false;
        }

        public bool SwitchHz(float hz)
        {
            // Acts only on a connected gun; the sync mode stays SERVO and only the frequency
            // changes.
            if (sdk != null&& IsConnected)
            {
                var result = sdk.SetSyncMode(new Konicaminolta.MeasurementFrequency() { SyncMode = Konicaminolta.SyncMode.SERVO, Frequency = hz });
                if (result.errorCode != Konicaminolta.ErrorDefine.KmSuccess)
                {
                    LogHelper.WriteLog(new MsgInfo() { Content = "设置150光枪同步60hz失败。" });
                    return false;
                }
                else
                    return true;
            }
            else
                return false;
            
        }

        public void Stop()
        {
        }
    }
}
