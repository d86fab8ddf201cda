/*
 * Drives a colorimeter over a serial port with a text protocol. Each command goes out as its
 * description text followed by CR LF, and AnalyData parses each reply according to the command
 * sent last. Init tries every serial port in turn, sends the connect command and waits for the
 * reply handler to set IsConnected. Read sends a measure command, then polls the shared fields
 * _waitTime and _collectValue, which AnalyData fills from the measure reply and from the data-read
 * reply it triggers. Close sends cancel and disconnect before closing the port, and all access
 * goes through the lazily created Instance.
 */
using CASDK2Net;
using Common.ImageQuality.CommonData;
using Common.Log;
using CoreHelper.SerialPortProgram;
using Nova.SampleFrameWork.Utilities;
using ProtocalLibComomon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace CA410
{
    /// <summary>
    /// 色度计通信类
    /// </summary>
    public class CS2000Common : ILightGunCommand, ILingtGunable
    {
        #region 全局变量
        /// <summary>
        /// Backing field for Instance; the public setter can replace it.
        /// </summary>
        private static CS2000Common _instance;
        /// <summary>
        /// Last three numbers parsed from a data-read reply; Read treats (0,0,0) as "no data yet".
        /// </summary>
        private Tuple<double, double, double> _collectValue;
        /// <summary>
        /// The command that AnalyData matches the next reply against. Every send overwrites it, so
        /// a late reply to an earlier command is parsed as if it answered the newer one.
        /// </summary>
        private ColorimeterCmdType lastCmd = ColorimeterCmdType.Unknown;
        /// <summary>
        /// Wait time from a measure reply, used by Read as seconds to add to its data deadline.
        /// </summary>
        private int _waitTime = 0;
        /// <summary>
        /// Serial helper; Init sets its RecvDataAction to AnalyData, so replies arrive through that
        /// method.
        /// </summary>
        private readonly SerialProtHelper serialProtHelper = new SerialProtHelper();
        #endregion

        #region 构造函数

        /// <summary>
        /// Private so that instances come only through Instance.
        /// </summary>
        private CS2000Common()
        {
        }

        #endregion

        /// <summary>
        /// 色度计单例
        /// </summary>
        public static CS2000Common Instance
        {
            get
            {
                // Created on first access to Instance.
                if (_instance == null)
                    _instance = new CS2000Common();
                return _instance;
            }
            set => _instance = value;
        }

        /// <summary>
        /// 是否已经连接
        /// </summary>
        public Action<bool> IsConnectedAction { get; set; }
        /// <summary>
        /// 关闭
        /// </summary>
        public bool Close()
        {
            // Cancel first, then disconnect, each followed by a one-second delay so the reply can
            // be handled before the port closes. Close returns true whatever the device answers.
            SendCmdToByte(ColorimeterCmdType.ColorimeterCmd_CancelMeasure);
            ThreadNewUtils.Delay(1000, 20);
            SendCmdToByte(ColorimeterCmdType.ColorimeterCmd_DisConnect);
            ThreadNewUtils.Delay(1000, 20);
            serialProtHelper.ClosePort();
            IsConnected = false;
            return true;
        }

        /// <summary>
        /// 分析数据
        /// </summary>
        /// <param name="data"></param>
        public void AnalyData(byte[] data)
        {
            // Replies are decoded as UTF-8, stripped of CR LF and split on commas, with the status
            // code in the first field. For example "OK00,3\r\n" becomes ["OK00","3"].
            string strRecv = Encoding.UTF8.GetString(data);
            if (string.IsNullOrEmpty(strRecv))
                return;
            strRecv= strRecv.Replace("\r\n","");
            var strValue = strRecv.Split(",");
            switch (lastCmd)
            {
                case ColorimeterCmdType.ColorimeterCmd_Connect:
                    {
                        if (strValue[0] == "OK00")
                        {
                            IsConnected = true;
                        }
                    }
                    break;
                // Replies to the ID read are ignored.
                case ColorimeterCmdType.ColorimeterCmd_ReadID:
                    break;
                case ColorimeterCmdType.ColorimeterCmd_Measure:
                    {
                        if (strValue[0] != "OK00")
                        {
                            LogHelper.WriteLog(new MsgInfo() { Content = "读取失败" });
                        }
                        else
                        {
                            // A second field is taken as the wait time. Without it, the data-read
                            // command is sent at once, and its reply comes back here under the new
                            // lastCmd.
                            if (strValue.Length > 1)
                            {
                                _waitTime = int.Parse(strValue[1]);
                            }
                            else
                            {
                                SendCmdToByte(ColorimeterCmdType.ColorimeterCmd_MeaDataRead);
                            }
                        }
                    }
                    break;
                case ColorimeterCmdType.ColorimeterCmd_CancelMeasure:
                    {
                        if (strValue[0] != "OK00")
                        {
                            LogHelper.WriteLog(new MsgInfo() { Content = "取消失败" });
                        }
                        else
                        {
                            LogHelper.WriteLog(new MsgInfo() { Content = "取消成功" });
                        }
                    }
                    break;
                case ColorimeterCmdType.ColorimeterCmd_MeaDataRead:
                    {
                        if (strValue[0] != "OK00")
                        {
                            LogHelper.WriteLog(new MsgInfo() { Content = "读取失败" });
                        }
                        else
                        {
                            // At least four fields are needed: the status plus three numbers,
                            // parsed with invariant culture so a dot is the decimal mark. For
                            // example "OK00,12.5,30.1,8.0" gives (12.5, 30.1, 8.0). Shorter
                            // replies leave _collectValue unchanged.
                            if (strValue.Length > 3)
                                _collectValue = new Tuple<double, double, double>(double.Parse(strValue[1], CultureInfo.InvariantCulture), double.Parse(strValue[2], CultureInfo.InvariantCulture), double.Parse(strValue[3], CultureInfo.InvariantCulture));
                        }
                    }
                    break;
                case ColorimeterCmdType.ColorimeterCmd_DisConnect:
                    {
                        // The port is closed when the disconnect reply arrives, and by Close in any case.
                        serialProtHelper.ClosePort();
                        IsConnected = false;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public bool Init()
        {
            try
            {
                // Returns at once when already connected, so nothing is reopened.
                if (IsConnected) return true;
                // The handler is set on each call that gets past the connected check, never twice.
                serialProtHelper.RecvDataAction = AnalyData;
                var coms = SerialPort.GetPortNames();
                if (coms == null || !coms.Any())
                {
                    LogHelper.WriteLog(new MsgInfo() { Content = "CS2000初始化异常，获取串口失败" });
                    return false;
                }

                foreach (var comName in coms)
                {
                    // Opens the port at 38400 baud, 8 data bits and no parity.
                    var port = serialProtHelper.InitSerialPort(comName, 38400, 8, Parity.None);
                    if (!port.IsOpen)
                    {
                        LogHelper.WriteLog(new MsgInfo() { Content = "CS2000初始化异常，" + comName + "串口打开失败" });
                        continue;
                    }


                    // AnalyData sets IsConnected if an OK00 reply arrives during the one-second
                    // delay. Otherwise this port is closed and the next one is tried, and false is
                    // returned when none answers.
                    SendCmdToByte(ColorimeterCmdType.ColorimeterCmd_Connect);
                    ThreadNewUtils.Delay(1000, 20);
                    if (IsConnected)
                    {
                        return true;
                    }
                    else
                    {
                        serialProtHelper.ClosePort();
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "CS2000初始化异常：" + ex.Message });
                return false;
            }
        }
        /// <summary>
        /// 发送命令
        /// </summary>
        /// <param name="colorimeterCmdType"></param>
        /// <returns></returns>
        private void SendCmdToByte(ColorimeterCmdType colorimeterCmdType)
        {
            // Set before sending so the reply handler can match the answer to this command.
            lastCmd = colorimeterCmdType;

            List<byte> bytes = new List<byte>();
            // The wire text comes from the enum value's Description, terminated by CR LF.
            bytes.AddRange(Encoding.UTF8.GetBytes(lastCmd.Description()));
            bytes.Add(0x0D);
            bytes.Add(0x0A);
            serialProtHelper.SendData(bytes.ToArray());
        }
        /// <summary>
        /// 读取
        /// </summary>
        /// <param name="returnValueFun"></param>
        /// <returns></returns>
        public bool Read(out Tuple<double, double, double> returnValueFun)
        {
            returnValueFun = new Tuple<double, double, double>(0, 0, 0);
            try
            {
                // Each attempt measures once. A further attempt happens only when a value is
                // infinite; an all-zero result throws instead.
                for (int i = 0; i < ImageQualityConstConfigValue.Instance.LightGunRetryTimes; i++)
                {
                    // -1 marks "no measure reply yet". The first wait loop ends once AnalyData stores
                    // the wait time from an OK00 reply to the measure command, or after 1 s; the
                    // second once the data is read, or 1 s after that wait time.
                    _waitTime = -1;
                    _collectValue = new Tuple<double, double, double>(0, 0, 0);
                    SendCmdToByte(ColorimeterCmdType.ColorimeterCmd_Measure);
                    var deadline = DateTime.Now.AddSeconds(1);
                    do
                    {
                        ThreadNewUtils.Delay(100, 20);
                    } while (_waitTime == -1 && DateTime.Now < deadline);
                    // Example: the reply "OK00,2" gives a data deadline 3 s away. If no measure
                    // reply came, _waitTime stays -1, so the deadline is now and the do-while
                    // below still waits once for 100 ms.
                    deadline = DateTime.Now.AddSeconds(_waitTime + 1);
                    do
                    {
                        ThreadNewUtils.Delay(100, 20);
                    } while (_collectValue.Item1 == 0 && _collectValue.Item2 == 0 && _collectValue.Item3 == 0 && DateTime.Now < deadline);
                    // An all-zero triple counts as no answer. The thrown TimeoutException is
                    // caught below, which ends all retries.
                    if (_collectValue.Item1 == 0 && _collectValue.Item2 == 0 && _collectValue.Item3 == 0)
                        throw new TimeoutException("色度计未应答");

                    //色度计正常值不可能为无穷
                    if (!double.IsInfinity(_collectValue.Item1) &&
                        !double.IsInfinity(_collectValue.Item2) &&
                        !double.IsInfinity(_collectValue.Item3))
                    {
                        returnValueFun = _collectValue;
                        return true;
                    }

                    // This pause happens only between attempts that produced an infinite value.
                    Thread.Sleep(ImageQualityConstConfigValue.Instance.LightGunRetryDuring);
                }
                //虽然有问题，但还是需要根据返回结果作出正常的判断
                returnValueFun = _collectValue;
                return true;
            }
            catch (Exception e)
            {
                // Any exception, the timeout included, marks the device disconnected, closes the
                // port and reports false through IsConnectedAction.
                LogHelper.WriteLog(new MsgInfo() { Content = "CS2000读取失败:" + e.Message });
                IsConnected = false;
                serialProtHelper.ClosePort();
                IsConnectedAction?.Invoke(IsConnected);
                return false;
            }
        }
        /// <summary>
        /// Always returns false with (0,0,0) after a 100 ms delay.
        /// </summary>
        public bool ReadXYZ(out Tuple<double, double, double> returnValueFun)
        {
            returnValueFun = new Tuple<double, double, double>(0, 0, 0);
            ThreadNewUtils.Delay(100, 20);
            return false;
        }
        /// <summary>
        /// 切换频率
        /// </summary>
        /// <param name="hz"></param>
        /// <returns></returns>
        public bool SwitchHz(float hz)
        {
            try
            {
                // Sends the fixed SwitchFre command text; false is returned only when sending
                // throws.
                SendCmdToByte(ColorimeterCmdType.SwitchFre);
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "切换异常：" + e.Message });
                return false;
            }

            return true;
        }


        /// <summary>
        /// Set by AnalyData on connect and disconnect replies, and cleared by Close and by a failed
        /// Read.
        /// </summary>
        public bool IsConnected { get; set; }

        public void Stop()
        {
            
        }
    }
}
