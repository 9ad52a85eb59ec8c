/*
 * Drives the program's window through Station as a user would: each test opens a fresh Station
 * with its own temporary home, connects over the USB transport, sets controls and clicks run
 * buttons. It then checks labels, text boxes, the grid and files written under the home's
 * Inventory folder. Wrapping a click in Assert.Null checks that no message box appeared, because
 * Station.click closes any box and returns its text. The web test skips connecting and compares
 * Bench.served counts taken before and after its click.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Apollo.Tests
{
    /// <summary>The station's jobs: calibration, cosine response, final test, electrical test, web post.</summary>
    public class StationTests
    {
        /// <summary>
        /// A missing file counts as zero lines, so a log that the run creates for the first time
        /// still compares correctly.
        /// </summary>
        private static int line_count(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path).Length : 0;
        }

        [Fact]
        public void final_test_passes_and_fails_on_a_wrong_distance()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                string shared_log = Path.Combine(CalReportTests.certificate_folder, "apollo_cals.csv");
                // Counted before any run, because this shared log outside the temporary home
                // persists from earlier runs.
                int shared_lines = line_count(shared_log);
                st.find<ComboBox>("ft_product_cb").SelectedItem = "Robot II Standard";
                st.find<ComboBox>("ft_wavelength_cb").SelectedItem = "254nm";
                st.find<NumericUpDown>("ft_distance_ud").Value = 30;
                st.click("ft_cancel_button");             // a cancel before the run does not stop it

                // Null means the click raised no message box.
                Assert.Null(st.click("ft_run_button"));
                Assert.Equal("Result code 0", st.text("ft_result_label"));
                // The two replacements turn every line ending into "\r\n": a bare "\n" becomes
                // "\r\n", and an existing "\r\n" becomes "\r\r\n" and then "\r\n" again.
                Assert.EndsWith("Process complete with status of PASS.\r\n", st.text("final_test_main_tb").Replace("\n", "\r\n").Replace("\r\r", "\r"));
                string[] log = File.ReadAllLines(TestHome.inventory_file(st.form.g, "apollo_cals.csv"));
                // The per-test home starts empty, so this log holds only what this run wrote; its
                // second line is the run's row.
                Assert.Equal(2, log.Length);
                Assert.EndsWith(",AP1001,0.001,0.0001,254nm", log[1]);
                // If the shared log did not exist before, the run creates it with two lines, so 0
                // becomes 2; otherwise the run appends one row, so 5 becomes 6.
                Assert.Equal(shared_lines + (shared_lines == 0 ? 2 : 1), line_count(shared_log));
                string certificate = CalReportTests.certificate_text("AP1001");
                // Each certificate line is the label padded on the right to 40 characters, then
                // the value padded on the left to 42, giving 82 characters.
                Assert.Contains(string.Format("{0,-40}{1,42}", "CALIBRATION RESULTS:", "0.001 AMPS*CM2/WATT"), certificate);
                Assert.Contains(string.Format("{0,-40}{1,42}", "RELATIVE HUMIDITY:", "41.0"), certificate);
                Assert.Contains(string.Format("{0,-40}{1,42}", "TEMPERATURE (C):", "22.5"), certificate);

                // With every other setting unchanged, the distance alone turns the pass into
                // result code 5.
                st.find<NumericUpDown>("ft_distance_ud").Value = 50;
                Assert.Null(st.click("ft_run_button"));
                Assert.Equal("Result code 5", st.text("ft_result_label"));
                Assert.Contains("Linear Response Failure", st.text("final_test_main_tb"));
            }
        }

        /// <summary>
        /// Skips the file's first three lines and parses each remaining line into doubles; the
        /// tests read column 0 as the angle and column 1 as the reading.
        /// </summary>
        private static double[][] cosine_readings(Station st)
        {
            return File.ReadAllLines(st.form.g.get_recording_file_name()).Skip(3)
                       .Select(l => l.Split(',').Select(Convert.ToDouble).ToArray()).ToArray();
        }

        [Fact]
        public void cosine_response_with_the_sensor_and_with_the_meter()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                st.click("cos_rotate_0");                 // "+90 Deg" twice: the sensor faces the source
                st.click("cos_rotate_0");
                Assert.Null(st.click("cos_start_button"));
                st.click("cos_rotate_1");
                st.click("cos_rotate_1");

                Assert.Equal("Success.  CSV file output.", st.text("cos_resp_status_label"));
                double[][] readings = cosine_readings(st);
                Assert.Equal(37, readings.Length);
                Assert.Equal(-90, readings[0][0]);
                // Sorting by reading and taking the last row gives the strongest reading, which
                // must sit at angle 0.
                Assert.Equal(0, readings.OrderBy(r => r[1]).Last()[0]);

                st.find<ComboBox>("cos_technology_cb").SelectedItem = "ILT";
                // The click runs inside CalReportTests.without_device for "COM4", and the status
                // must then report the missing meter.
                CalReportTests.without_device("COM4", () => Assert.Null(st.click("cos_start_button")));
                Assert.Equal("Reference meter not found.", st.text("cos_resp_status_label"));
                Assert.Null(st.click("cos_start_button"));        // found again by the next sweep
                readings = cosine_readings(st);
                Assert.Equal(37, readings.Length);
                Assert.Contains(readings, r => r[1] > 0);
            }
        }

        [Fact]
        public void read_meter_sees_the_lamp()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                Assert.Null(st.click("cal_read_meter_button"));
                // Baseline reading taken with the lamp off.
                double uv = Convert.ToDouble(st.text("cal_factor_irr_tb"));
                st.click("qth_on_button");
                // The finally block turns the lamp off even if the second read fails its
                // assertion.
                try
                {
                    Assert.Null(st.click("cal_read_meter_button"));
                }
                finally
                {
                    st.click("qth_off_button");
                }
                Assert.InRange(Convert.ToDouble(st.text("cal_factor_irr_tb")) - uv, 4.99E-4, 5.01E-4);   // shown to 4 digits
            }
        }

        [Fact]
        public void electrical_quick_test_fills_every_row()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                st.find<CheckBox>("srs_quick_cb").Checked = true;
                Assert.Null(st.click("srs_run_button"));

                Assert.Equal("Result code 0", st.text("srs_result_label"));
                DataGridView grid = st.find<DataGridView>("srs_grid");
                Assert.Equal(7, grid.RowCount);
                foreach (DataGridViewRow row in grid.Rows)
                {
                    Assert.Equal(row.Cells[0].Value, row.Cells[1].Value);     // as set, to 4 digits
                    Assert.NotEqual("", row.Cells[2].Value);
                }

                // Stop during the first trial of an uncertainty cycle: the cycle ends there, and
                // the file keeps the points measured before the stop.
                st.find<CheckBox>("srs_uncertainty_cb").Checked = true;
                // A WinForms Timer ticks on the UI thread while the run pumps messages. It stops
                // itself before clicking stop, so it fires only once.
                Timer stop = new Timer { Interval = 5000 };
                stop.Tick += (s, e) => { stop.Stop(); st.find<Button>("srs_stop_button").PerformClick(); };
                stop.Start();
                Assert.Null(st.click("srs_run_button"));

                Assert.Equal("Result code 2", st.text("srs_result_label"));
                // Single throws unless exactly one eTest_out file exists in the fresh home.
                string[] lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(st.form.g.get_home_directory(), "Inventory"), "eTest_out_*.csv").Single());
                Assert.Equal(1, lines.Count(l => l.StartsWith("Serial Number = ")));
                // Keeps only the data rows after the "Setpoint,Reading" header line.
                string[] rows = lines.SkipWhile(l => l != "Setpoint,Reading").Skip(1).ToArray();
                // The stop cut the cycle short, so there are between one and six rows.
                Assert.InRange(rows.Length, 1, 6);
                Assert.All(rows, r => Assert.Equal(r.Split(',')[0], r.Split(',')[1]));
                // The last point measured before the stop has both setpoint and reading at 1E-06.
                Assert.Equal("1E-06,1E-06", rows.Last());
            }
        }

        [Fact]
        public void post_to_web_reads_the_site()
        {
            using (Station st = new Station())
            {
                // Counts taken before the click, so each check asks for exactly one new request no
                // matter what earlier tests served.
                int pages = Bench.served("HTTP GET /wp-json/wp/v2/pages");
                int media = Bench.served("HTTP GET /wp-json/wp/v2/media");
                st.click("ft_post_button");

                Assert.Equal("Posted", st.text("ft_result_label"));
                Assert.Equal(pages + 1, Bench.served("HTTP GET /wp-json/wp/v2/pages"));
                Assert.Equal(media + 1, Bench.served("HTTP GET /wp-json/wp/v2/media"));
            }
        }
    }
}
