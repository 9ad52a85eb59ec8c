using System;
using System.IO;
using System.Linq;

namespace Apollo.Tests
{
    /// <summary>
    /// What the tests share of the bench that stubs/run attaches: one USB connection to the sensor,
    /// and the bench's log of the lines it served.
    /// </summary>
    static class Bench
    {
        private static readonly Lazy<RTG_Interface> usb = new Lazy<RTG_Interface>(() =>
        {
            RTG_Interface rtg = new RTG_Interface();
            if (rtg.initialize_interface((int)RTG_ENUM.RTG_USB) != 0)
            {
                throw new InvalidOperationException("no sensor: run the tests through stubs/run");
            }
            return rtg;
        });

        private static readonly Lazy<stepper> motion = new Lazy<stepper>(() => new stepper());

        public static RTG_Interface sensor { get { return usb.Value; } }

        public static stepper stage { get { return motion.Value; } }

        public static int served(string line)
        {
            return File.ReadAllLines(Environment.GetEnvironmentVariable("BENCH_LOG")).Count(l => l.Contains(line));
        }

        /// <summary>The sensor's irradiance in W/cm2.</summary>
        public static double sensor_irradiance()
        {
            double irr = -1;
            sensor.get_value("getirr", ref irr);
            return irr / 1.0e12;
        }
    }
}
