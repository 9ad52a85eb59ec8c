/*
 * Exercises the sensor interface and the bench hardware end to end: transports, command and reply
 * handling, stored data, the stepper stage, the lamp relay and room readings on a certificate.
 * Most tests share the one USB connection from Bench.sensor. They judge what was sent by counting
 * lines in the bench log through Bench.served, usually as a before-and-after difference so earlier
 * traffic does not matter. Some tests change bench state and undo it at the end, such as the low
 * irradiance threshold and the stage position, and later tests rely on those steps finishing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Apollo.Tests
{
    public class BenchTests
    {
        private readonly core_class core_c = new core_class();

        /// <summary>
        /// Shared check of get_apollo_info on any connected interface: it must return 0 and fill
        /// the nine strings with the bench sensor's fixed identity. The cal factor string is scaled
        /// by 1.0e12, as Bench.sensor_irradiance scales its reading, and must land between 1E-4 and
        /// 1E-2. It must also equal get_apollo_cal_factor_val exactly, so both paths have to apply
        /// the same scale.
        /// </summary>
        private void assert_info(RTG_Interface rtg)
        {
            string fw = null, model = null, cal_date = null, update = null, rf = null, target = null,
                   cal_factor = null, dose_all = null, timeout = null;
            Assert.Equal(0, core_c.get_apollo_info(rtg, ref fw, ref model, ref cal_date, ref update, ref rf,
                                                   ref target, ref cal_factor, ref dose_all, ref timeout));
            Assert.Equal("1046", fw);
            Assert.Equal("001", model);
            Assert.Equal("2026-01-15", cal_date);
            Assert.InRange(Convert.ToDouble(cal_factor) / 1.0e12, 1E-4, 1E-2);
            Assert.Equal(Convert.ToDouble(cal_factor) / 1.0e12, core_c.get_apollo_cal_factor_val(rtg));
        }

        [Fact]
        public void connects_by_usb_scan()
        {
            assert_info(Bench.sensor);
            // The USB scan found the sensor on a port whose name contains COM3; Bench.sensor
            // throws at first use if no sensor answered.
            Assert.Contains("COM3", Bench.sensor.get_network_name());
        }

        [Fact]
        public void connects_over_wifi()
        {
            RTG_Interface rtg = new RTG_Interface();
            // A separate WiFi connection to the bench on the loopback address; get_network_name
            // then reports host and port joined by a colon.
            Assert.Equal(0, rtg.initialize_interface((int)RTG_ENUM.RTG_WIFI, "127.0.0.1", "5005", 20));
            assert_info(rtg);
            Assert.Equal("127.0.0.1:5005", rtg.get_network_name());
        }

        [Fact]
        public void bad_transport_or_port_is_refused()
        {
            // Return codes: 1 for transports 5, -1 and 3, even with an address given, and 2 when
            // the transport is WiFi but the port is not a number.
            RTG_Interface rtg = new RTG_Interface();
            Assert.Equal(1, rtg.initialize_interface(5));
            Assert.Equal(1, rtg.initialize_interface(-1));
            Assert.Equal(1, rtg.initialize_interface(3, "127.0.0.1", "5005", 3));
            Assert.Equal(2, rtg.initialize_interface((int)RTG_ENUM.RTG_WIFI, "127.0.0.1", "port", 3));
        }

        [Fact]
        public void single_line_commands_and_the_retry_after_an_error_reply()
        {
            // Single-line replies come back with their trailing carriage return kept.
            Assert.Equal("AP1001\r", Bench.sensor.send_generic_rtgom_command("getserialno"));

            RTG_Interface wifi = new RTG_Interface();
            Assert.Equal(0, wifi.initialize_interface((int)RTG_ENUM.RTG_WIFI, "127.0.0.1", "5005", 3));
            // Makes the sensor report -999 as its low threshold, so every read of it gets the
            // failure reply until it is set back to 0 below.
            Assert.Equal("0\r", wifi.send_generic_rtgom_command("setirrthresholdlow -999"));
            int before = Bench.served("UDP < getirrthresholdlow");
            // "-999" is the sensor's failure reply: the command is sent again, up to the retry count
            Assert.Equal("-999\r", wifi.send_generic_rtgom_command("getirrthresholdlow"));
            // With 3 as the last argument to initialize_interface, the failing command shows up
            // three more times in the log, and the -999 reply is still returned rather than an
            // error code.
            Assert.Equal(before + 3, Bench.served("UDP < getirrthresholdlow"));
            wifi.send_generic_rtgom_command("setirrthresholdlow 0");

            string no_delay = null;
            // Runs on a background thread with a ten-second Join, so a send that never returns
            // fails the test instead of hanging the run, and a stuck thread does not hold the
            // process open.
            Thread sender = new Thread(() => no_delay = wifi.send_generic_rtgom_command_no_delay("getserialno")) { IsBackground = true };
            sender.Start();
            Assert.True(sender.Join(10000), "the no-delay command was not sent over WiFi");
            Assert.Equal("AP1001\r", no_delay);

            int sample_times = Bench.served("< setsampletimetemp 1000 ");
            // The value must go out as plain digits followed by a space, so the count of that
            // exact text rises by one.
            Bench.sensor.setsampletimetemp(1000);
            Assert.Equal(sample_times + 1, Bench.served("< setsampletimetemp 1000 "));    // no group separator
        }

        [Fact]
        public void numeric_values_parse_or_fail()
        {
            double value = -1;
            // gc parses to a number: the call returns 0 and a non-negative value.
            Assert.Equal(0, Bench.sensor.get_value("gc", ref value));
            Assert.True(value >= 0);

            // A serial number such as AP1001 does not parse, so the call returns 1 and sets the
            // value to 0.0 rather than keeping the earlier reading.
            Assert.Equal(1, Bench.sensor.get_value("getserialno", ref value));
            Assert.Equal(0.0, value);
        }

        [Fact]
        public void receive_all_reads_a_whole_multi_line_reply()
        {
            // The whole multi-line help reply is returned, framed by the **Start** and **End**
            // lines with CRLF endings, while a single-line reply comes back as it is.
            string help = Bench.sensor.send_generic_rtgom_command_receive_all("help", 1);
            Assert.StartsWith("**Start**\r\n", help);
            Assert.Contains("setcalfactorirr", help);
            Assert.EndsWith("**End**\r\n", help);

            Assert.Equal("AP1001\r", Bench.sensor.send_generic_rtgom_command_receive_all("getserialno", 1));
        }

        [Fact]
        public void device_ids_are_checked_and_slotted()
        {
            List<string> too_many = new List<string>();
            for (int i = 0; i < 21; i++) { too_many.Add("9" + i); }
            int sent = Bench.served("< setdeviceid");
            // 21 IDs are refused with 1, and the setdeviceid count stays the same, so the check
            // happens before anything is sent.
            Assert.Equal(1, Bench.sensor.setdeviceids(too_many, true));
            Assert.Equal(sent, Bench.served("< setdeviceid"));

            // With false the IDs go out as setdeviceidtemp lines numbered by position from 1. The
            // empty second entry sends nothing for slot 2 and does not shift slot 3. These counts
            // are absolute, so no other test may send these exact lines.
            Assert.Equal(0, Bench.sensor.setdeviceids(new List<string> { "3001", "", "3003" }, false));
            Assert.Equal(1, Bench.served("< setdeviceidtemp 1 3001"));
            Assert.Equal(0, Bench.served("< setdeviceidtemp 2 "));
            Assert.Equal(1, Bench.served("< setdeviceidtemp 3 3003"));
        }

        [Fact]
        public void stored_data_is_parsed()
        {
            List<string> baselines = new List<string>();
            // Device 1001 yields two baseline sets of 257 lines each, the second starting at index
            // 257. An unknown ID returns 0 and replaces the list with an empty one.
            Assert.Equal(0, Bench.sensor.getbaselines("1001", ref baselines));
            Assert.Equal(2 * 257, baselines.Count);
            Assert.Equal("Add On,1\r", baselines[0]);
            Assert.Equal("Add On,2\r", baselines[257]);
            Assert.Equal(0, Bench.sensor.getbaselines("4242", ref baselines));
            Assert.Empty(baselines);

            RTG_Interface wifi = new RTG_Interface();
            Assert.Equal(0, wifi.initialize_interface((int)RTG_ENUM.RTG_WIFI, "127.0.0.1", "5005", 3));
            // Erasing over WiFi returns 0; the serial number read that follows checks that replies
            // stay in step on the same connection.
            Assert.Equal(0, wifi.erasebaselines("4242"));
            Assert.Equal("AP1001\r", wifi.send_generic_rtgom_command("getserialno"));    // not the erase's reply

            List<double> x = new List<double>(), y = new List<double>();
            // Raw data comes back as paired x and y lists of equal, non-zero length.
            Assert.Equal(0, Bench.sensor.getrawdata(ref x, ref y));
            Assert.NotEmpty(x);
            Assert.Equal(x.Count, y.Count);

            double[][] log = null;
            // Log data is a jagged array whose row 3 starts with 3.0.
            Assert.Equal(0, Bench.sensor.getlogdata(ref log));
            Assert.NotEmpty(log);
            Assert.Equal(3.0, log[3][0]);
        }

        [Fact]
        public void stepper_moves_the_sensor_in_the_light()
        {
            // Uses a new stepper rather than Bench.stage. It moves back by the same amounts in
            // reverse at the end, leaving the stage homed and facing away, which later tests that
            // rotate 180 degrees toward the source depend on.
            stepper s = new stepper();
            Assert.True(s.stepper_active());
            s.linear_stepper_mm(-1500);                 // home
            Assert.Equal(0.0, Bench.sensor_irradiance());   // facing away

            s.rotate_stepper_deg(180);
            double at_spot = Bench.sensor_irradiance();
            Assert.True(at_spot > 0);
            s.linear_stepper_mm(200);
            // After the 200 mm move the reading must be (34/54)^2, about 0.3964, of the reading at
            // the spot, to four decimals.
            Assert.Equal(Math.Pow(34.0 / 54.0, 2), Bench.sensor_irradiance() / at_spot, 4);

            s.linear_stepper_mm(-200);
            s.rotate_stepper_deg(-180);
        }

        [Fact]
        public void power_relay_switches_the_lamp_the_meter_sees()
        {
            RTG_Interface meter = new RTG_Interface();
            // A third transport, RTG_BT, opens a separate meter that reads the lamp.
            Assert.Equal(0, meter.initialize_interface((int)RTG_ENUM.RTG_BT));
            double off = 0, on = 0;

            new core_class().turn_on_QTH();
            meter.getlightlevel(ref on);
            new core_class().turn_off_QTH();
            meter.getlightlevel(ref off);
            // The port is closed before the assertion, so a failing difference does not leave it
            // open. Turning the lamp on must add 5E-4 to the reading, to nine decimals.
            meter.close_rtgom_port();

            Assert.Equal(5E-4, on - off, 9);
        }

        [Fact]
        public void room_sensor_values_reach_the_certificate()
        {
            // A six-hex-digit suffix from a new GUID keeps the serial number unique, so
            // certificate_text finds only this test's certificate.
            string sn = "TIRIS-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.Equal(0, new cal_report().write_report(sn, "001", 1E-3, "254nm", "1.0", 1E-4));

            string text = CalReportTests.certificate_text(sn);
            // With the room sensor left listed, humidity 41.0 and temperature 22.5 appear as rows
            // with the label padded to 40 and the value right-aligned in 42; CalReportTests checks
            // that these rows vanish when the sensor is hidden.
            Assert.Contains(string.Format("{0,-40}{1,42}\r\n", "RELATIVE HUMIDITY:", "41.0"), text);
            Assert.Contains(string.Format("{0,-40}{1,42}\r\n", "TEMPERATURE (C):", "22.5"), text);
        }
    }
}
