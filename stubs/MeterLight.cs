// Stand-in: the light that the stand-in meters measure, in place of a real display and meter.
using System;
using System.Globalization;
using System.Linq;

namespace MeterStubs
{
    /// <summary>
    /// The light named by the environment variable METER_XYZ ("X,Y,Z", tristimulus values,
    /// invariant culture). METER_XYZ unset means no meter is attached.
    /// </summary>
    internal class MeterLight
    {
        public double X, Y, Z;

        public double x => X / (X + Y + Z);

        public double y => Y / (X + Y + Z);

        public double Lv => Y;

        /// <summary>
        /// The light now, or null when no meter is attached.
        /// </summary>
        public static MeterLight Read()
        {
            var text = Environment.GetEnvironmentVariable("METER_XYZ");
            if (string.IsNullOrEmpty(text))
                return null;
            var xyz = text.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new MeterLight { X = xyz[0], Y = xyz[1], Z = xyz[2] };
        }
    }
}
