/*
 * Checks the text of calibration certificates that cal_report writes for a 254nm and a 222nm
 * source while the bench's room sensor is hidden from port scans. One helper finds the newest
 * certificate for a serial number. Another hides a device by renaming its /dev link for the length
 * of an action and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Apollo.Tests
{
    public class CalReportTests
    {
        /// <summary>The folder cal_report names (off Windows, relative to the working directory).</summary>
        internal static readonly string certificate_folder = Path.Combine(Directory.GetCurrentDirectory(), @"H:\My Drive\CalCerts");

        /// <summary>The newest certificate of the serial number.</summary>
        internal static string certificate_text(string serial_number)
        {
            // Matches every file whose name starts with the serial number and picks the latest by
            // write time; Last throws if no file matches.
            return File.ReadAllText(Directory.GetFiles(certificate_folder, serial_number + "*").OrderBy(File.GetLastWriteTime).Last());
        }

        /// <summary>Runs the action with the bench's room sensor unlisted, so no scan finds it.</summary>
        internal static void without_room_sensor(Action action)
        {
            without_device("COM8", action);
        }

        /// <summary>Runs the action with the bench's device on the port unlisted, so no scan finds it.</summary>
        internal static void without_device(string port, Action action)
        {
            // Renames the link away only if it exists and moves it back even when the action
            // throws, so a failed test leaves the port listed again.
            string link = "/dev/ttyUSB-" + port, hidden = "/dev/hidden-" + port;
            bool present = File.Exists(link);
            if (present) { File.Move(link, hidden); }
            try { action(); }
            finally { if (present) { File.Move(hidden, link); } }
        }

        private static string row(string label, string value)
        {
            // Label left-aligned in 40 characters, value right-aligned in 42, then CRLF, the
            // layout each certificate row is matched against.
            return string.Format("{0,-40}{1,42}\r\n", label, value);
        }

        [Fact]
        public void certificate_rows_without_room_sensor()
        {
            string sn_254 = "T254-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string sn_222 = "T222-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            without_room_sensor(() =>
            {
                Assert.Equal(0, new cal_report().write_report(sn_254, "001", 1E-3, "254nm", "1.0", 1E-4));
                Assert.Equal(0, new cal_report().write_report(sn_222, "001", 1E-3, "222nm", "1.0", 1E-4));
            });

            string text = certificate_text(sn_254);
            // For model 001 at cal factor 1E-3, 2E-07 is the 200E-12 minimum current from
            // CoreTests divided by 1E-3. 0.005 is 1.5/300E3 divided by 1E-3, the value CoreTests
            // expects for model 017, which masks to 1.
            Assert.Contains(row("MIN IRRADIANCE:", "2E-07 W/CM2"), text);
            Assert.Contains(row("MAX IRRADIANCE:", "0.005 W/CM2"), text);
            Assert.Contains(row("CALIBRATION RESULTS:", "0.001 AMPS*CM2/WATT"), text);
            Assert.Contains(row("STANDARD AND EQUIPMENT UNCERTAINTY:", "+/- 6.5%"), text);
            Assert.Contains(row("COMBINED UNCERTAINTY:", "+/-  8.2%"), text);
            Assert.Contains(row("LIGHT SOURCE:", "95-0252-01 254NM"), text);
            // With the room sensor hidden, the humidity and temperature rows are left out
            // entirely.
            Assert.DoesNotContain("RELATIVE HUMIDITY", text);
            Assert.DoesNotContain("TEMPERATURE (C)", text);

            text = certificate_text(sn_222);
            // The 222nm source gets its own uncertainty figures and the CARE222 light source row.
            Assert.Contains(row("STANDARD AND EQUIPMENT UNCERTAINTY:", "+/- 21.0%"), text);
            Assert.Contains(row("COMBINED UNCERTAINTY:", "+/-  22.1%"), text);
            Assert.Contains(row("LIGHT SOURCE:", "CARE222"), text);
        }
    }
}
