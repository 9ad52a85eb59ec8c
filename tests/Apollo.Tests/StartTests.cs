/*
 * Drives the main window through Station, setting controls by name and clicking buttons, against
 * the same bench sensor and stage that Bench exposes. Each test connects first, then checks what
 * the window shows after one job: connecting, sending an API command, live readings, loading
 * baselines, or saving and applying settings. Some checks compare the window with direct reads
 * from Bench.sensor. The live-readings test turns the stage toward the source and back, so the
 * stage ends where it began.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace Apollo.Tests
{
    /// <summary>The start's jobs: connect, API demo, live readings, baselines and settings.</summary>
    public class StartTests
    {
        /// <summary>
        /// Fixed start of the info label; the cal factor after CF is not matched.
        /// </summary>
        private const string info = "SN AP1001, FW 1046, Model 001, Cal 2026-01-15, CF ";

        [Fact]
        public void connect_by_usb()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                Assert.StartsWith(info, st.text("info_label"));
                Assert.DoesNotContain("not found", st.text("info_label"));
            }
        }

        [Fact]
        public void connect_by_wifi()
        {
            using (Station st = new Station())
            {
                st.connect("WiFi");
                // Before any wireless device list exists, a WiFi connect only reports that.
                // write_wireless_device_list then supplies one, and the second connect succeeds.
                Assert.Equal("No wireless device list", st.text("info_label"));

                st.write_wireless_device_list();
                st.connect("WiFi");
                Assert.StartsWith(info, st.text("info_label"));
            }
        }

        [Fact]
        public void api_demo_sends_the_selection()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                st.find<ComboBox>("api_cb").SelectedItem = "gi (shortcut for getinfo)";
                st.click("api_send_button");

                // Escape sequences are shown as literal backslash text, so the sent newline reads
                // as \n and the received CRLF as \r\n.
                Assert.Equal("gi\\n", st.text("api_send_detail_detail_tb"));
                Assert.StartsWith("Obtains static identifying", st.text("api_description_tb"));
                string received = st.text("api_receive_detail_detail_tb");
                Assert.StartsWith("**Start**\\r\\n", received);
                Assert.Contains("FW=1046\\r\\nModelID=001\\r\\n", received);
                Assert.EndsWith("**End**\\r\\n", received);

                st.find<ComboBox>("api_cb").Text = "";
                // With no selection, click returns the prompt and nothing new is sent, so the send
                // box still shows the earlier gi command.
                Assert.Equal("Please select an API", st.click("api_send_button"));
                Assert.Equal("gi\\n", st.text("api_send_detail_detail_tb"));
            }
        }

        private static double number(Station st, string name)
        {
            // Parsed with the invariant culture, so the boxes are read with a dot as the decimal
            // separator whatever the machine's culture.
            return double.Parse(st.text(name), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void live_readings_show_each_update()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                // The rotation is undone in finally, so the stage faces away again even when an
                // assertion fails.
                Bench.stage.rotate_stepper_deg(180);      // face the source
                try
                {
                    double irr = Bench.sensor_irradiance();
                    st.click("gc_clear_button");
                    st.click("gc_start_button");
                    // The readings are cleared first so the first update is the only one: current
                    // equals max current, and the chart holds a single point.
                    st.wait_for(() => st.text("gc_current_tb") != "", 20);

                    double current = number(st, "gc_current_tb");
                    Assert.True(current > 0);
                    Assert.Equal(current, number(st, "gc_max_current_tb"));
                    // The shown irradiance must match Bench.sensor_irradiance to five decimals.
                    Assert.Equal(irr, number(st, "gc_irradiance_tb"), 5);
                    Assert.Equal("W/cm2", st.text("gc_irradiance_units_label"));
                    Assert.Equal(1, st.find<Chart>("gc_chart").Series[0].Points.Count);

                    st.find<RadioButton>("gc_units_mwatts_rb").Checked = true;
                    st.wait_for(() => st.text("gc_irradiance_units_label") == "mW/cm2", 20);
                    // In mW the value is 1000 times larger, so it is compared to two decimals; the
                    // dose units switch to mJ/cm2 at the same time.
                    Assert.Equal(irr * 1000, number(st, "gc_irradiance_tb"), 2);
                    Assert.Equal("mJ/cm2", st.text("gc_dose_units_label"));
                    st.click("gc_stop_button");
                }
                finally
                {
                    Bench.stage.rotate_stepper_deg(-180);
                }
            }
        }

        [Fact]
        public void baselines_load_as_charts_in_date_order()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                TabPage tab = st.find<TabPage>("baselines_tab");
                st.find<TextBox>("bl_device_id_tb").Text = "1001";
                st.find<RadioButton>("bl_column_rb").Checked = true;
                // click returns text such as a prompt, and null here means the load went through.
                Assert.Null(st.click("bl_load_button"));

                Chart[] charts = tab.Controls.OfType<Chart>().ToArray();
                Assert.Equal(2, charts.Length);
                // Each chart title holds semicolon-separated parts. The part starting with Date=
                // is parsed, and the charts must appear in ascending date order.
                DateTime[] dates = charts.Select(c => DateTime.Parse(c.Titles[0].Text.Split(';')
                                       .Single(p => p.Trim().StartsWith("Date=")).Trim().Substring(5))).ToArray();
                Assert.True(dates[0] < dates[1]);
                Assert.Equal(SeriesChartType.Column, charts[0].Series[0].ChartType);
                // The column radio button sets the series type, and each chart holds 250 points.
                Assert.Equal(250, charts[0].Series[0].Points.Count);

                st.click("bl_load_button");
                // Loading again replaces the charts rather than adding to them: the tab still
                // holds 10 controls, two of them charts.
                Assert.Equal(10, tab.Controls.Count);
                Assert.Equal(2, tab.Controls.OfType<Chart>().Count());
            }
        }

        [Fact]
        public void settings_save_load_and_apply()
        {
            using (Station st = new Station())
            {
                st.connect("USB");
                st.find<TextBox>("irr_threshold_low_tb").Text = "7.5";
                st.find<TextBox>("power_off_timer_tb").Text = "12";
                st.find<TextBox>("threshold_pause_tb").Text = "3";
                st.find<TextBox>("dev_ids_tb").Text = "2001\r\n2002";
                st.click("settings_save_button");
                Assert.Equal("Saved", st.text("settings_status_label"));

                st.find<TextBox>("irr_threshold_low_tb").Text = "1";
                st.find<TextBox>("dev_ids_tb").Text = "";
                st.click("settings_load_button");
                Assert.Equal("Loaded", st.text("settings_status_label"));
                Assert.Equal("7.5", st.text("irr_threshold_low_tb"));
                // Loaded IDs are compared after splitting on CR and LF and dropping blanks, so
                // trailing line endings do not matter.
                Assert.Equal(new[] { "2001", "2002" }, st.text("dev_ids_tb").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));

                // Counted before and after so earlier sends of the same line do not matter.
                // Applying sends slot 2 as a setdeviceid line, unlike the setdeviceidtemp lines
                // that setdeviceids with false produced in BenchTests.
                int stored = Bench.served("< setdeviceid 2 2002");
                st.click("settings_apply_button");
                // Apply writes the three values to the sensor, which reads them back with a
                // trailing carriage return.
                Assert.Equal("7.5\r", Bench.sensor.getirrthresholdlow());
                Assert.Equal("12\r", Bench.sensor.getpowerofftimer());
                Assert.Equal("3\r", Bench.sensor.getthresholdpause());
                Assert.Equal(stored + 1, Bench.served("< setdeviceid 2 2002"));
            }
        }
    }
}
