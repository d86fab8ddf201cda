using System;
using System.ComponentModel;
using System.IO;

namespace Common.ImageQuality.Enum
{
    public enum LightGunEnum
    {
        [Description("Konica")]
        Konica,
        [Description("CA-410")]
        CA410,
        [Description("Spyder")]
        Spyder,
        [Description("CS-150")]
        CS150,
        [Description("CS-2000")]
        CS2000,
        [Description("PR-740")]
        PR740,
    }
}

namespace Common.ImageQuality.CommonData
{
    /// <summary>
    /// How often and how far apart the meters retry a reading that gave no valid value.
    /// </summary>
    public class ImageQualityConstConfigValue
    {
        public static ImageQualityConstConfigValue Instance { get; } = new ImageQualityConstConfigValue();

        public int LightGunRetryTimes { get; set; } = 3;

        /// <summary>
        /// Pause between two tries, in milliseconds.
        /// </summary>
        public int LightGunRetryDuring { get; set; } = 100;
    }
}

namespace Common.Public.Models
{
    /// <summary>
    /// An item of a selection list.
    /// </summary>
    public class KeyAndValue
    {
        public int Key { get; set; }

        public object Value { get; set; }

        public string DispalyName { get; set; }
    }
}

namespace Common.Public.Extentions
{
}

namespace Common.Params
{
    public class ConstValue
    {
        public static ConstValue Instance { get; } = new ConstValue();

        /// <summary>
        /// Raised after the current language has changed.
        /// </summary>
        public static Action SwitchLanguage;

        /// <summary>
        /// Whether the host offers the sync frequency switch; while false, a chosen frequency is
        /// ignored.
        /// </summary>
        public bool IsShowLightGunSwitchHz { get; set; }
    }
}

namespace Common.Log
{
    public class MsgInfo
    {
        public string Content { get; set; }
    }

    public static class LogHelper
    {
        private static readonly object fileLock = new object();

        /// <summary>
        /// The log file, beside the program.
        /// </summary>
        private static readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LightGun.log");

        public static void WriteLog(MsgInfo msg)
        {
            lock (fileLock)
            {
                File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg.Content}{Environment.NewLine}");
            }
        }
    }
}
