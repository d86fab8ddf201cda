// Stand-in for the CS-150 SDK (Konicaminolta): no device is behind it; the meter measures the
// light of METER_XYZ (stubs/MeterLight.cs). Only the members that CS150Common calls are here.
using MeterStubs;
using System.Diagnostics;

namespace Konicaminolta
{
    public enum ErrorDefine
    {
        KmSuccess,
        KmNotConnected,
        KmNoMeter,
        KmOutOfRange,
    }

    public class ErrorMessage
    {
        public ErrorDefine errorCode;
    }

    public enum SyncMode
    {
        SERVO,
    }

    public class MeasurementFrequency
    {
        public SyncMode SyncMode { get; set; }

        public float Frequency { get; set; }
    }

    public enum MeasStatus
    {
        IDLE,
        BUSY,
    }

    public class Lvxy
    {
        public double Lv, x, y, reserved;

        public Lvxy(double Lv, double x, double y, double reserved)
        {
            this.Lv = Lv;
            this.x = x;
            this.y = y;
            this.reserved = reserved;
        }
    }

    public class LightColorMISDK
    {
        /// <summary>
        /// How long a measurement takes.
        /// </summary>
        private const int MeasureMilliseconds = 200;

        private static readonly LightColorMISDK instance = new LightColorMISDK();

        private bool connected;
        private Stopwatch measuring;

        public static LightColorMISDK GetInstance() => instance;

        private static ErrorMessage Result(ErrorDefine code) => new ErrorMessage { errorCode = code };

        public ErrorMessage Connect()
        {
            connected = MeterLight.Read() != null;
            return Result(connected ? ErrorDefine.KmSuccess : ErrorDefine.KmNoMeter);
        }

        public ErrorMessage DisConnect()
        {
            connected = false;
            measuring = null;
            return Result(ErrorDefine.KmSuccess);
        }

        /// <summary>
        /// Accepts sync frequencies from 0.5 to 240 Hz.
        /// </summary>
        public ErrorMessage SetSyncMode(MeasurementFrequency frequency)
        {
            if (!connected)
                return Result(ErrorDefine.KmNotConnected);
            return Result(frequency.Frequency >= 0.5f && frequency.Frequency <= 240f ? ErrorDefine.KmSuccess : ErrorDefine.KmOutOfRange);
        }

        /// <summary>
        /// Both arguments are ignored and only the connection is checked, whereas the SDK sets the
        /// calibration channel.
        /// </summary>
        public ErrorMessage SetCalibrationCh(int channel, int calibration) => Result(connected ? ErrorDefine.KmSuccess : ErrorDefine.KmNotConnected);

        /// <summary>
        /// Starts a measurement, which stays busy for MeasureMilliseconds.
        /// </summary>
        public ErrorMessage Measure()
        {
            if (!connected)
                return Result(ErrorDefine.KmNotConnected);
            // Every measurement stays busy for a fixed 200 ms whatever the light, whereas a real
            // measurement time depends on the light and the sync setting.
            measuring = Stopwatch.StartNew();
            return Result(ErrorDefine.KmSuccess);
        }

        public ErrorMessage PollingMeasurement(out MeasStatus status)
        {
            status = connected && measuring != null && measuring.ElapsedMilliseconds < MeasureMilliseconds ? MeasStatus.BUSY : MeasStatus.IDLE;
            return Result(connected ? ErrorDefine.KmSuccess : ErrorDefine.KmNotConnected);
        }

        /// <summary>
        /// Fills lvxy with the light now.
        /// </summary>
        public ErrorMessage ReadLatestData(Lvxy lvxy)
        {
            if (!connected)
                return Result(ErrorDefine.KmNotConnected);
            var light = MeterLight.Read();
            if (light == null)
                return Result(ErrorDefine.KmNoMeter);
            lvxy.Lv = light.Lv;
            lvxy.x = light.x;
            lvxy.y = light.y;
            return Result(ErrorDefine.KmSuccess);
        }
    }
}
