using Common.Log;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace CoreHelper.SerialPortProgram
{
    /// <summary>
    /// One serial port: opens it, writes to it, and hands each line that it receives to
    /// RecvDataAction. A background thread reads the port, since DataReceived never fires under
    /// Mono.
    /// </summary>
    public class SerialProtHelper
    {
        /// <summary>
        /// Called on the reading thread with each received line, its CR LF or LF included.
        /// </summary>
        public Action<byte[]> RecvDataAction;

        public SerialPort SerialPort { get; private set; }

        /// <summary>
        /// Closes the port in use and opens portName. The port is returned not open when opening
        /// fails.
        /// </summary>
        public SerialPort InitSerialPort(string portName, int baudRate, int dataBits = 8, Parity parity = Parity.None)
        {
            ClosePort();
            var port = new SerialPort(portName, baudRate, parity, dataBits, StopBits.One) { ReadTimeout = 100 };
            SerialPort = port;
            try
            {
                port.Open();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = portName + "串口打开失败：" + ex.Message });
                return port;
            }
            new Thread(() => ReadLines(port)) { IsBackground = true }.Start();
            return port;
        }

        private void ReadLines(SerialPort port)
        {
            var line = new List<byte>();
            var buffer = new byte[256];
            while (port.IsOpen)
            {
                int count;
                try
                {
                    count = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    count = 0;
                }
                // Nothing read without a timeout: the device has gone (a hung-up port reads 0), or
                // the port was closed. The port is closed, so that the next write fails.
                if (count == 0)
                {
                    if (port == SerialPort)
                        ClosePort();
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    line.Add(buffer[i]);
                    if (buffer[i] == '\n')
                    {
                        RecvDataAction?.Invoke(line.ToArray());
                        line.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Writes to the port; the port's exception, such as InvalidOperationException when it is
        /// closed, goes to the caller.
        /// </summary>
        public void SendData(byte[] data)
        {
            SerialPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Closes the port; its reading thread ends by itself. May be called more than once, and
        /// from inside RecvDataAction.
        /// </summary>
        public void ClosePort()
        {
            try
            {
                SerialPort?.Close();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(new MsgInfo() { Content = "串口关闭失败：" + ex.Message });
            }
        }
    }
}
