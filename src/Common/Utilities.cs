using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Nova.SampleFrameWork.Utilities
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The value's [Description] text, or its name when it has none.
        /// </summary>
        public static string Description(this Enum value)
        {
            var attribute = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }
    }

    public static class StringUtils
    {
        public static string[] Split(this string text, string separator)
        {
            return text.Split(new[] { separator }, StringSplitOptions.None);
        }
    }

    public static class ThreadUtils
    {
        /// <summary>
        /// Waits the given milliseconds, sleeping at most step milliseconds at a time.
        /// </summary>
        public static void Delay(int milliseconds, int step = 10)
        {
            var watch = Stopwatch.StartNew();
            long left;
            while ((left = milliseconds - watch.ElapsedMilliseconds) > 0)
                Thread.Sleep((int)Math.Min(step, left));
        }
    }

    public static class ThreadNewUtils
    {
        public static void Delay(int milliseconds, int step = 10)
        {
            ThreadUtils.Delay(milliseconds, step);
        }
    }
}
