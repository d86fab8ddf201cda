// Stand-in for the CA-410 probe SDK (CASDK2): no device is behind it; the probe measures the light
// of METER_XYZ (stubs/MeterLight.cs). Only the members that CA410Common calls are here.
using MeterStubs;

namespace CASDK2Net
{
}

namespace CASDK2
{
    public class CASDK2Ca200
    {
        public const int NoMeter = 299;
        public const int AlreadyConnected = 403;

        internal bool Connected;
        private readonly CASDK2Ca ca;
        private readonly CASDK2Cas cas = new CASDK2Cas();

        public CASDK2Ca200()
        {
            ca = new CASDK2Ca(this);
        }

        /// <summary>
        /// 0 when it connects, 403 when already connected, 299 when no meter is attached (which
        /// ends the connection).
        /// </summary>
        public int AutoConnect()
        {
            if (MeterLight.Read() == null)
            {
                Connected = false;
                return NoMeter;
            }
            if (Connected)
                return AlreadyConnected;
            Connected = true;
            return 0;
        }

        public int get_SingleCa(ref CASDK2Ca value)
        {
            value = ca;
            return 0;
        }

        public int get_Cas(ref CASDK2Cas value)
        {
            value = cas;
            return 0;
        }

        public int AutoDisconnect()
        {
            Connected = false;
            return 0;
        }

        public int DisconnectAll()
        {
            Connected = false;
            return 0;
        }
    }

    public class CASDK2Ca
    {
        public const int NotReady = 1;
        public const int OutOfRange = 2;

        private readonly CASDK2Ca200 ca200;
        private readonly CASDK2Probe probe = new CASDK2Probe();
        private readonly CASDK2Memory memory = new CASDK2Memory();

        internal CASDK2Ca(CASDK2Ca200 ca200)
        {
            this.ca200 = ca200;
        }

        public int get_Memory(ref CASDK2Memory value)
        {
            value = memory;
            return 0;
        }

        public int get_SingleProbe(ref CASDK2Probe value)
        {
            value = probe;
            return 0;
        }

        /// <summary>
        /// The probe ID is ignored and 0 is always returned, whereas the SDK sets which probe the
        /// meter displays.
        /// </summary>
        public int put_DisplayProbe(string probeId) => 0;

        /// <summary>
        /// Accepts sync frequencies from 0.5 to 240 Hz.
        /// </summary>
        public int put_SyncMode(int syncMode, double frequency) => frequency >= 0.5 && frequency <= 240 ? 0 : OutOfRange;

        public int put_AveragingMode(int mode) => 0;

        public int put_BrightnessUnit(int unit) => 0;

        public int put_DisplayMode(int mode) => 0;

        /// <summary>
        /// No zero calibration is done; it only returns GetDeviceStatus, whereas the SDK
        /// zero-calibrates the probe.
        /// </summary>
        public int CalZero() => GetDeviceStatus();

        /// <summary>
        /// 0 only while connected with a meter attached.
        /// </summary>
        public int GetDeviceStatus() => ca200.Connected && MeterLight.Read() != null ? 0 : NotReady;

        /// <summary>
        /// Measures the light for the probe's get_ calls.
        /// </summary>
        public int Measure()
        {
            var light = MeterLight.Read();
            if (!ca200.Connected || light == null)
                return NotReady;
            probe.Light = light;
            return 0;
        }
    }

    public class CASDK2Cas
    {
        public int put_ChannelNO(int channel) => 0;
    }

    public class CASDK2Probe
    {
        internal MeterLight Light = new MeterLight();

        public int get_ZeroCalStatus(ref int status)
        {
            status = 0;
            return 0;
        }

        /// <summary>
        /// One measurement is held.
        /// </summary>
        public int GetMeasurementRange(int memoryChannel, ref int count, ref int dataId)
        {
            count = 1;
            dataId = 0;
            return 0;
        }

        public int get_sx(ref double value) => Get(Light.x, ref value);

        public int get_sy(ref double value) => Get(Light.y, ref value);

        public int get_Lv(ref double value) => Get(Light.Lv, ref value);

        public int get_X(ref double value) => Get(Light.X, ref value);

        public int get_Y(ref double value) => Get(Light.Y, ref value);

        public int get_Z(ref double value) => Get(Light.Z, ref value);

        private static int Get(double measured, ref double value)
        {
            value = measured;
            return 0;
        }
    }

    public class CASDK2Probes
    {
    }

    public class CASDK2OutputProbes
    {
    }

    public class CASDK2Memory
    {
    }
}
