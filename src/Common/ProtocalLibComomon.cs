using System;

namespace ProtocalLibComomon
{
    /// <summary>
    /// What a host reads from the chosen meter.
    /// </summary>
    public interface ILightGunCommand
    {
        /// <summary>
        /// Reads x, y, Lv.
        /// </summary>
        bool Read(out Tuple<double, double, double> returnValueFun);

        /// <summary>
        /// Reads the tristimulus values X, Y, Z.
        /// </summary>
        bool ReadXYZ(out Tuple<double, double, double> returnValueFun);

        void Stop();
    }

    /// <summary>
    /// How LightGunCommon connects, closes and switches a meter.
    /// </summary>
    public interface ILingtGunable
    {
        bool IsConnected { get; }

        /// <summary>
        /// Called with false when the meter drops its connection.
        /// </summary>
        Action<bool> IsConnectedAction { get; set; }

        bool Init();

        bool Close();

        bool SwitchHz(float hz);
    }
}
