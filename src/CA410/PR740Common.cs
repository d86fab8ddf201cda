/*
 * Controls a measuring instrument on a serial port through one shared instance, reached via
 * Instance. Commands go out as text, and replies arrive asynchronously through AnalyData, which
 * Init registers as the port's receive callback. SendCmdToByte records the command in lastCmd and
 * resets code to -1. AnalyData then reads each reply according to lastCmd and updates IsConnected,
 * IsSuccess, code and _collectValue. Init must open a port and reach the connected state before
 * Read, ReadXYZ, SwitchHz or Stop are used, since each of them assumes an open port.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Nova.SampleFrameWork.Utilities;
using ProtocalLibComomon;
using Common.ImageQuality.CommonData;
using Common.Log;
using CoreHelper.SerialPortProgram;

namespace CA410
{
    /// <summary>
    /// PR740
    /// </summary>
    public class PR740Common : ILightGunCommand, ILingtGunable
    {
        private PR740Common()
        {

        }

        /// <summary>
        /// Created on the first get of Instance. The public setter can replace it, and the next get
        /// returns whatever was assigned.
        /// </summary>
        private static PR740Common _instance;
        public static PR740Common Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new PR740Common();
                return _instance;
            }
            set { _instance = value; }
        }

        public Action<bool> IsConnectedAction { get; set; }

        public bool IsConnected { get; set; }

        public bool IsSuccess { get; set; }


        /// <summary>
        /// Sends Q only while the port is open, then closes the port and clears IsConnected. It
        /// returns true even when an exception is caught and logged.
        /// </summary>
        public bool Close()
        {
            try
            {
                if (serialProtHelper.SerialPort.IsOpen)
                {
                    SendCmdToByte(PR740CmdType.Q);
                    ThreadNewUtils.Delay(1000);
                }
                serialProtHelper.ClosePort();
                ThreadNewUtils.Delay(1000);
                IsConnected = false;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "PR740关闭异常：" + ex.Message });
            }
            return true;
        }

        /// <summary>
        /// Tells AnalyData how to read the next reply, so each command's reply has to arrive before
        /// another command is sent.
        /// </summary>
        private PR740CmdType lastCmd = PR740CmdType.PHOTO;

        /// <summary>
        /// Holds the leading numeric field of the latest reply. It stays -1 when no reply arrives
        /// after a send or when that field is not an integer.
        /// </summary>
        int code = -1;
        private readonly SerialProtHelper serialProtHelper = new SerialProtHelper();

        /// <summary>
        /// Receive callback: it strips CR LF, splits the reply on commas, stores the first field as
        /// code and dispatches on lastCmd. Example reply "0000,111,120.5,0.3127,0.3290" gives code
        /// 0.
        /// </summary>
        public void AnalyData(byte[] data)
        {
            var revString = Encoding.UTF8.GetString(data);
            if (string.IsNullOrEmpty(revString))
                return;
            revString = revString.Replace("\r\n", "");
            var infos = StringUtils.Split(revString, ",");
            code = int.TryParse(infos[0], out var parsed) ? parsed : -1;
            switch (lastCmd)
            {
                case PR740CmdType.PHOTO://连接指令                    
                    if (revString.Contains("REMOTE MODE"))
                    {
                        IsConnected = true;
                    }
                    break;
                case PR740CmdType.A:
                    break;
                case PR740CmdType.B:
                    break;
                case PR740CmdType.C:
                    break;
                case PR740CmdType.D://读数
                    // Requires "0000" anywhere in the reply. Fields 2 to 4 are parsed invariantly,
                    // so the example above stores (120.5, 0.3127, 0.3290). A non-numeric field
                    // makes double.Parse throw inside this callback.
                    if (!revString.Contains("0000"))
                        LogHelper.WriteLog(new MsgInfo() { Content = "读取失败" });
                    else
                    {
                        // With fewer than five fields, _collectValue keeps its previous value.
                        if (infos.Length < 5)
                            break;
                        _collectValue = new Tuple<double, double, double>(double.Parse(infos[2], CultureInfo.InvariantCulture), double.Parse(infos[3], CultureInfo.InvariantCulture), double.Parse(infos[4], CultureInfo.InvariantCulture));
                    }
                    break;
                case PR740CmdType.E:
                    break;
                case PR740CmdType.F:
                    break;
                case PR740CmdType.I:
                    if (revString.Contains("0000"))
                        IsConnected = true;
                    break;
                case PR740CmdType.L:
                    break;
                case PR740CmdType.M:
                    break;
                case PR740CmdType.O:
                    break;
                case PR740CmdType.P://等待光源稳定
                    // Read and ReadXYZ poll on this flag, and it becomes true only when the
                    // reply's first field parses to 0.
                    IsSuccess = code == 0;
                    break;
                case PR740CmdType.T://启动测试
                    break;
                case PR740CmdType.Q://退出Remote 模式
                    // Any non-empty reply to Q closes the port and marks the device disconnected.
                    if (data != null && data.Length > 0)
                    {
                        serialProtHelper.ClosePort();
                        IsConnected = false;
                    }
                    break;
                case PR740CmdType.R:
                    break;
                case PR740CmdType.S:
                    break;
                case PR740CmdType.V:
                    break;
                case PR740CmdType.X:
                    break;
                case PR740CmdType.Z:
                    break;
                case PR740CmdType.SK:
                    IsSuccess = code == 0;
                    break;
            }
        }
        public bool Init()
        {
            try
            {
                if (IsConnected)
                    return true;

                // Wired before any command is sent, because IsConnected only changes through this
                // callback.
                serialProtHelper.RecvDataAction = AnalyData;
                var portNames = SerialPort.GetPortNames();
                if (portNames == null || !portNames.Any())
                {
                    LogHelper.WriteLog(new MsgInfo() { Content = "PR740初始化异常，获取串口失败" });
                    return false;
                }


                foreach (var portName in portNames)
                {
                    var serialPort = serialProtHelper.InitSerialPort(portName, 9600);
                    if (serialPort?.IsOpen != true)
                    {
                        LogHelper.WriteLog(new MsgInfo() { Content = $"PR740初始化异常，{portName}串口打开失败" });
                        continue;
                    }
                    SendCmdToByte(PR740CmdType.I);
                    // The pause gives the reply time to reach AnalyData before IsConnected is
                    // checked.
                    ThreadNewUtils.Delay(1000);
                    if (IsConnected)
                    {
                        return true;
                    }

                    SendCmdToByte(PR740CmdType.PHOTO);
                    ThreadNewUtils.Delay(1000);
                    if (IsConnected)
                    {
                        return true;
                    }
                    // Closed so that the next port name can be opened with the same helper.
                    serialProtHelper.ClosePort();
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "PR740初始化异常：" + ex.Message });
                return false;
            }
        }

        /// <summary>
        /// The value returned is reordered from the reply fields as (field 3, field 4, field 2).
        /// With the example reply that is (0.3127, 0.3290, 120.5). The result is true only if the
        /// last reply's code is 0.
        /// </summary>
        public bool Read(out Tuple<double, double, double> returnValueFun)
        {
            // Each attempt triggers a measurement with T1, polls P every 100 ms until a reply code
            // of 0, a disconnect or 30 s, then requests D1.
            for (int i = 0; i < ImageQualityConstConfigValue.Instance.LightGunRetryTimes; i++)
            {
                // Cleared so that a success from an earlier P or SK reply does not end the polling
                // loop early.
                IsSuccess = false;

                SendCmdToByte(PR740CmdType.T);
                ThreadNewUtils.Delay(100);
                var deadline = DateTime.Now.AddSeconds(30);
                do
                {
                    SendCmdToByte(PR740CmdType.P);
                    ThreadNewUtils.Delay(100);
                } while (!IsSuccess && IsConnected && DateTime.Now < deadline);

                //读数
                SendCmdToByte(PR740CmdType.D);
                ThreadNewUtils.Delay(100);
                // The check passes whenever _collectValue holds finite numbers, including the
                // initial zeros or a value left from an earlier reading.
                if (!double.IsNaN(_collectValue.Item1)
                    && !double.IsNaN(_collectValue.Item2)
                    && !double.IsNaN(_collectValue.Item3)
                    && !double.IsInfinity(_collectValue.Item1)
                    && !double.IsInfinity(_collectValue.Item2)
                    && !double.IsInfinity(_collectValue.Item3))
                {

                    returnValueFun = new Tuple<double, double, double>(_collectValue.Item2, _collectValue.Item3, _collectValue.Item1);
                    return code == 0;
                }

                // A pause of LightGunRetryDuring milliseconds separates attempts. If
                // LightGunRetryTimes is 0 or less, no command is sent and the stored value is
                // returned.
                Thread.Sleep(ImageQualityConstConfigValue.Instance.LightGunRetryDuring);
            }
            returnValueFun = new Tuple<double, double, double>(_collectValue.Item2, _collectValue.Item3, _collectValue.Item1);
            return code == 0;
        }

        /// <summary>
        /// Same sequence as Read, but it sends T2 and D2 and returns _collectValue in field order
        /// 2, 3, 4.
        /// </summary>
        public bool ReadXYZ(out Tuple<double, double, double> returnValueFun)
        {
            for (int i = 0; i < ImageQualityConstConfigValue.Instance.LightGunRetryTimes; i++)
            {
                IsSuccess = false;

                // isBright false selects T2 instead of T1, and D2 instead of D1.
                SendCmdToByte(PR740CmdType.T, isBright: false);
                // Unlike Read, no pause follows the trigger before P polling starts.
                var deadline = DateTime.Now.AddSeconds(30);
                do
                {
                    SendCmdToByte(PR740CmdType.P);
                    ThreadNewUtils.Delay(100);
                }
                while (!IsSuccess && IsConnected && DateTime.Now < deadline);


                //读数
                SendCmdToByte(PR740CmdType.D, isBright: false);

                ThreadNewUtils.Delay(100);

                if (!double.IsNaN(_collectValue.Item1)
                    && !double.IsNaN(_collectValue.Item2)
                    && !double.IsNaN(_collectValue.Item3)
                    && !double.IsInfinity(_collectValue.Item1)
                    && !double.IsInfinity(_collectValue.Item2)
                    && !double.IsInfinity(_collectValue.Item3))
                {
                    returnValueFun = _collectValue;
                    return code == 0;
                }

                Thread.Sleep(ImageQualityConstConfigValue.Instance.LightGunRetryDuring);

            }
            returnValueFun = _collectValue;
            return code == 0;
        }

        /// <summary>
        /// Sends SK followed by hz formatted with the current culture, so 60 gives "SK60". It
        /// reports success only if a reply with code 0 arrives within the 600 ms sleep.
        /// </summary>
        public bool SwitchHz(float hz)
        {
            IsSuccess = false;
            SendCmdToByte(PR740CmdType.SK, true, hz);
            //等待
            Thread.Sleep(600);
            return IsSuccess;
        }

        /// <summary>
        /// Sends A. Its reply is ignored by AnalyData.
        /// </summary>
        public void Stop()
        {
            SendCmdToByte(PR740CmdType.A);
        }

        /// <summary>
        /// Commands other than PHOTO, A, D, I, P, T, Q and SK send nothing, yet they still
        /// overwrite lastCmd and reset code.
        /// </summary>
        private void SendCmdToByte(PR740CmdType cmd, bool isBright = true, float freq = 60)
        {
            // Set before writing so that a reply arriving during the write is read as a reply to
            // this command.
            lastCmd = cmd;
            code = -1;
            try
            {
                switch (cmd)
                {
                    case PR740CmdType.PHOTO://连接指令
                        var str = "PHOTO";
                        // PHOTO goes out one byte at a time with 10 ms gaps and no line
                        // terminator, unlike the other commands, which use WriteLine.
                        foreach (var c in str)
                        {
                            serialProtHelper.SerialPort.Write(new[] { (byte)c }, 0, 1);
                            Thread.Sleep(10);
                        }
                        break;
                    case PR740CmdType.A:
                        serialProtHelper.SerialPort.WriteLine("A");
                        break;
                    case PR740CmdType.B:
                        break;
                    case PR740CmdType.C:
                        break;
                    case PR740CmdType.D:
                        serialProtHelper.SerialPort.WriteLine(isBright ? "D1" : "D2");
                        break;
                    case PR740CmdType.E:
                        break;
                    case PR740CmdType.F:
                        break;
                    case PR740CmdType.I:
                        serialProtHelper.SerialPort.WriteLine("I");
                        break;
                    case PR740CmdType.L:
                        break;
                    case PR740CmdType.M:
                        break;
                    case PR740CmdType.O:
                        break;
                    case PR740CmdType.P:
                        serialProtHelper.SerialPort.WriteLine("P");
                        break;
                    case PR740CmdType.T:
                        serialProtHelper.SerialPort.WriteLine($"{(isBright ? "T1" : "T2")}");
                        break;
                    case PR740CmdType.Q:
                        serialProtHelper.SerialPort.WriteLine("Q");
                        break;
                    case PR740CmdType.R:
                        break;
                    case PR740CmdType.S:
                        break;
                    case PR740CmdType.V:
                        break;
                    case PR740CmdType.X:
                        break;
                    case PR740CmdType.Z:
                        break;
                    case PR740CmdType.SK:
                        serialProtHelper.SerialPort.WriteLine(string.Format("SK{0}", freq));
                        break;
                }

            }
            catch (InvalidOperationException ex)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "PR740指令下发异常：" + ex.Message });
                IsConnectedAction?.Invoke(false);
                Close();
            }
        }
        /// <summary>
        /// Written only by AnalyData for a D reply and read by Read and ReadXYZ. It starts as (0,
        /// 0, 0).
        /// </summary>
        private Tuple<double, double, double> _collectValue = new Tuple<double, double, double>(0, 0, 0);
    }
}
