/*
 * Drives a serial-connected current source at 9600 baud, 8 data bits, no parity and one stop bit,
 * to check a detector's current readings. The constructor scans COM ports for one that answers a
 * status query, config_and_open_rtgom_port opens that port, and run_test steps the source through
 * a per-model list of setpoints while reading each measured value back through an RTG_Interface.
 * Each point is graded against tolerances derived from the model's minimum current and shown in a
 * DataGridView. In uncertainty mode, the readings are also appended to a CSV under the user's
 * documents folder. The port must be open and g assigned before run_test, since every source
 * command goes through serial_port and cancellation is polled through g.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Apollo {
    public class srs_cs580 {
        public globals_class g { get; set; }
        String class_port_id;
        int class_com_port_number;
        /// <summary>
        /// Stays open from config_and_open_rtgom_port until close_serial_port, and send_text,
        /// receive_line and receive_all all use it. Probing in look_for_cs580 opens its own
        /// temporary port instead.
        /// </summary>
        SerialPort serial_port = new SerialPort();

        /// <summary>
        /// Setpoints in amperes for the current model, rebuilt by populate_detector_current_list.
        /// When a model matched, index 0 holds the zero setpoint.
        /// </summary>
        List<Double> detector_current;
        /// <summary>
        /// Set by run_test before the list is built. List entry 1 is twice this value, and the
        /// pass/fail tolerances in run_test scale from it.
        /// </summary>
        Double current_floor;

        // constructor
        public srs_cs580() {
            detector_current = new List<Double>();
            // Only discovers the port and opens nothing. The value is "None" when no port answers,
            // otherwise the name to pass to config_and_open_rtgom_port.
            class_port_id = find_next_cs580();
        }
        
        // methods
        public String get_class_port_id() { 
            return class_port_id;
        }
        public int get_class_com_port_number() {
            return class_com_port_number;
        }
        /// <summary>
        /// Returns the first port, in GetPortNames order, whose probe succeeds. A silent port costs
        /// about a second for the read timeout, so scanning many ports adds delay.
        /// </summary>
        private String find_next_cs580() {
            foreach (String com in SerialPort.GetPortNames()) {
                if (look_for_cs580(com)) {
                    return com;
                }
            }
            return "None";
        }
        /// <summary>
        /// Uses the same line settings as the main port, sends the status query and counts any
        /// reply line containing the character 0 as a match. Every path that opened the port closes
        /// it, so config_and_open_rtgom_port can claim it later. A failure to open, write or read,
        /// including the one-second read timeout, counts as no device.
        /// </summary>
        private bool look_for_cs580(String com_port_name) {
            SerialPort test_port = new SerialPort();
            Int32 baud_rate = 9600;
            Int32 data_bits = 8;
            Handshake hand_shake = Handshake.None;
            Parity port_parity = Parity.None;
            String port_name = com_port_name;
            StopBits port_stop_bits = StopBits.One;
            String new_line = "\n";

            try {
                // first open the port and check for possible unavailability (resource block)
                test_port.BaudRate = baud_rate;
                test_port.DataBits = data_bits;
                test_port.Handshake = hand_shake;
                test_port.Parity = port_parity;
                test_port.PortName = port_name;
                test_port.StopBits = port_stop_bits;
                test_port.NewLine = new_line;
                test_port.ReadTimeout = 1000; // set low timeouts since next step is to send and catch errors
                test_port.WriteTimeout = 1000;
                test_port.Open();
            }
            catch {
                return false;
            }
            try {
                // then write the *STB? to see if the right device comes back
                test_port.DiscardOutBuffer();
                test_port.DiscardInBuffer();
                test_port.Write("*STB?\n");
            }
            catch {
                test_port.Close();
                return false;
            }
            String reply;
            try {
                reply = test_port.ReadLine();
            }
            catch {
                test_port.Close();
                return false;
            }
            if (reply.Contains("0")) {
                test_port.Close();
                return true;
            } else {
                // close things up and continue to look for the cs580
                test_port.Close();
                return false;
            }
        }
        /// <summary>
        /// Returns 1 if setting a property or Open throws, for example for a busy or nonexistent
        /// port, and 0 once the port is open. The ten-second timeouts then govern every later
        /// send_text and receive_line.
        /// </summary>
        public int config_and_open_rtgom_port(String port_id) {
            Int32 baud_rate = 9600;
            Int32 data_bits = 8;
            Handshake hand_shake = Handshake.None;
            Parity port_parity = Parity.None;
            String port_name = port_id ;
            StopBits port_stop_bits = StopBits.One;
            String new_line = "\n";

            try {
                serial_port.BaudRate = baud_rate;
                serial_port.DataBits = data_bits;
                serial_port.Handshake = hand_shake;
                serial_port.Parity = port_parity;
                serial_port.PortName = port_name;
                serial_port.StopBits = port_stop_bits;
                serial_port.NewLine = new_line;
                serial_port.ReadTimeout = 10000;
                serial_port.WriteTimeout = 10000;
                serial_port.ReadBufferSize = 300000;
                serial_port.Open();
            }
            catch {
                return 1;
            }
            return 0;
        }
        public int close_serial_port() {
            try {
                serial_port.Close();
            }
            catch {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Clearing both buffers first discards any unread reply from an earlier command. Each
        /// character is written separately with a pause of at least 1 ms, then a newline; "GAIN3"
        /// goes out as six writes. Any exception, including a closed port or null text, returns 1.
        /// </summary>
        public int send_text(String text_out) {
            try {
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();
                for (int i = 0; i < text_out.Length; i++) {
                    serial_port.Write(text_out.Substring(i, 1));
                    System.Threading.Thread.Sleep(1);
                }
                serial_port.Write("\n");
            }
            catch {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Returns the literal text "Timeout Error" or "Misc Error" in place of data, so a caller
        /// can tell failure only by comparing strings. A timeout takes the full ten-second
        /// ReadTimeout.
        /// </summary>
        public String receive_line() {
            String message = null;
            try {
                message = serial_port.ReadLine();
            }
            catch (TimeoutException) {
                message = "Timeout Error";
            }
            catch {
                message = "Misc Error";
            }
            return message;
        }
        /// <summary>
        /// Returns what is already buffered without waiting, which can be an empty string, and uses
        /// the same error strings as receive_line.
        /// </summary>
        public String receive_all() {
            String message = null;
            try {
                message = serial_port.ReadExisting();
            }
            catch (TimeoutException) {
                message = "Timeout Error";
            }
            catch {
                message = "Misc Error";
            }
            return message;
        }

        // test routines
        void initialize_cs580() {
            send_text("RESP1");
            System.Threading.Thread.Sleep(500);

            /***** set cable specific IO connections here *****/

            send_text("SHLD RETURN");
            System.Threading.Thread.Sleep(500);

            send_text("ISOL GROUND");
            System.Threading.Thread.Sleep(500);

            send_text("SOUT ON");
        }
        /// <summary>
        /// Maps a setpoint to the index sent as GAINn. Each index reaches up to twice a decade,
        /// from 2e-9 A for 0 to 2e-2 A for 7, and 8 reaches 1e-1 A. For example, 4.5e-4 A fails the
        /// 2e-4 test and passes 2e-3, giving 6. Zero and negative values give 0, and anything above
        /// 0.1 A gives -1.
        /// </summary>
        Int32 cs580_current_range(Double amps) {
            if (amps <= 2e-9)
                return 0;
            if (amps <= 2e-8)
                return 1;
            if (amps <= 2e-7)
                return 2;
            if (amps <= 2e-6)
                return 3;
            if (amps <= 2e-5)
                return 4;
            if (amps <= 2e-4)
                return 5;
            if (amps <= 2e-3)
                return 6;
            if (amps <= 2e-2)
                return 7;
            if (amps <= 1e-1)
                return 8;
            return -1;
        }
        void populate_detector_current_list(String model_id, bool quick_test) {
            // Clearing first keeps a previous model's points out of the list. A model_id that
            // matches none of the groups leaves the list empty.
            detector_current.Clear();

            // Each group starts with 0 and twice current_floor, then climbs through 1, 2 and 5
            // steps of its decades to a top value, and quick_test drops most intermediate points.
            // For this group the full list has 15 entries and the quick list has 8: 0, 2×floor,
            // 1e-7, 2e-7, 1e-6, 1e-5, 1e-4 and 4.5e-4.
            if (model_id == "000" || model_id == "016" ||model_id == "032" || model_id == "048") {
                detector_current.Add(0);
                detector_current.Add(current_floor * 2);
                detector_current.Add(1e-7);
                detector_current.Add(2e-7);

                if (!quick_test)
                    detector_current.Add(5e-7);

                detector_current.Add(1e-6);

                if (!quick_test)
                    detector_current.Add(2e-6);
                if (!quick_test)
                    detector_current.Add(5e-6);

                detector_current.Add(1e-5);

                if (!quick_test)
                    detector_current.Add(2e-5);
                if (!quick_test)
                    detector_current.Add(5e-5);

                detector_current.Add(1e-4);

                if (!quick_test)
                    detector_current.Add(2e-4);

                detector_current.Add(4.5e-4);
                if (!quick_test)
                    detector_current.Add(4.9e-4);
            }

            // Same pattern one decade lower, always ending at 4.5e-5 A.
            if (model_id == "002" || model_id == "018" || model_id == "034" || model_id == "050" || model_id == "082" || model_id == "066") {
                detector_current.Add(0);
                detector_current.Add(current_floor * 2);
                detector_current.Add(1e-8);
                detector_current.Add(2e-8);
                if (!quick_test)
                    detector_current.Add(5e-8);
                detector_current.Add(1e-7);
                if (!quick_test)
                    detector_current.Add(2e-7);
                if (!quick_test)
                    detector_current.Add(5e-7);
                detector_current.Add(1e-6);
                if (!quick_test)
                    detector_current.Add(2e-6);
                if (!quick_test)
                    detector_current.Add(5e-6);
                detector_current.Add(1e-5);
                if (!quick_test)
                    detector_current.Add(2e-5);
                detector_current.Add(4.5e-5);
            }

            // Another decade lower. Here the top point of 4.9e-6 A is added only in a full run, so
            // a quick list ends at 1e-6 A.
            if (model_id == "001" || model_id == "017" || model_id == "033" || model_id == "049" || model_id == "065" || model_id == "081") {
                detector_current.Add(0);
                detector_current.Add(current_floor * 2);
                detector_current.Add(1e-9);
                detector_current.Add(2e-9);
                if (!quick_test)
                    detector_current.Add(5e-9);
                detector_current.Add(1e-8);
                if (!quick_test)
                    detector_current.Add(2e-8);
                if (!quick_test)
                    detector_current.Add(5e-8);
                detector_current.Add(1e-7);
                if (!quick_test)
                    detector_current.Add(2e-7);
                if (!quick_test)
                    detector_current.Add(5e-7);
                detector_current.Add(1e-6);
                if (!quick_test)
                    detector_current.Add(2e-6);
                if (!quick_test)
                    detector_current.Add(4.9e-6);
            }
            // The points 1e-6 and 1.4e-6 A are always present, while 1.3e-6 A is added only in a
            // full run.
            if (model_id == "003" || model_id == "035") {
                detector_current.Add(0);
                detector_current.Add(current_floor * 2);
                detector_current.Add(1e-10);
                detector_current.Add(2e-10);
                if (!quick_test)
                    detector_current.Add(5e-10);
                detector_current.Add(1e-9);
                if (!quick_test)
                    detector_current.Add(2e-9);
                if (!quick_test)
                    detector_current.Add(5e-9);
                detector_current.Add(1e-8);
                if (!quick_test)
                    detector_current.Add(2e-8);
                if (!quick_test)
                    detector_current.Add(5e-8);
                detector_current.Add(1e-7);
                if (!quick_test)
                    detector_current.Add(2e-7);
                if (!quick_test)
                    detector_current.Add(5e-7);
                detector_current.Add(1e-6);
                if (!quick_test)
                    detector_current.Add(1.3e-6);
                detector_current.Add(1.4e-6);
            }
            // Lowest group: it starts at 5e-11 A and always ends with 1e-7 then 4e-7 A.
            if (model_id == "005" || model_id == "069" || model_id == "085") {
                detector_current.Add(0);
                detector_current.Add(current_floor * 2);
                detector_current.Add(5e-11);
                detector_current.Add(1e-10);
                if (!quick_test)
                    detector_current.Add(2e-10);
                if (!quick_test)
                    detector_current.Add(5e-10);
                detector_current.Add(1e-9);
                if (!quick_test)
                    detector_current.Add(2e-9);
                if (!quick_test)
                    detector_current.Add(5e-9);
                detector_current.Add(1e-8);
                if (!quick_test)
                    detector_current.Add(2e-8);
                if (!quick_test)
                    detector_current.Add(5e-8);
                detector_current.Add(1e-7);
                detector_current.Add(4e-7);
            }
        }
        /// <summary>
        /// Appends one block per call: three header lines, the column line, then one row per
        /// reading. The directory is the Personal folder joined with g.get_home_directory() and
        /// Inventory, created if absent. Any exception, such as a null g or a locked file, closes
        /// the writer and is swallowed, so the caller sees no failure.
        /// </summary>
        void send_results_to_file( String filename, 
            String sn, 
            String model_id, 
            String fw_ver, 
            List<Double> setpoints, 
            List<Double> readings ) {

            StreamWriter sw = null;
            try {
                String directory_path = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal), g.get_home_directory());
                directory_path = System.IO.Path.Combine(directory_path, "Inventory");
                if (!System.IO.Directory.Exists(directory_path))
                    System.IO.Directory.CreateDirectory(directory_path);

                // If the file exists, this will append; otherwise it will create the file.
                sw = new StreamWriter(System.IO.Path.Combine(directory_path, filename), append: true); 
                sw.WriteLine("Serial Number = " + sn);
                sw.WriteLine("Model = " + model_id);
                sw.WriteLine("Firmware Version = " + fw_ver);
                sw.WriteLine("Setpoint,Reading");
                // With 8 setpoints and 3 readings, i runs from 5 to 7. Row 5 pairs with
                // readings[2] and row 7 with readings[0].
                for (int i = setpoints.Count - readings.Count; i < setpoints.Count; i++) {
                    // readings are indexed in reverse because run_test collects them from the
                    // highest setpoint down, while setpoints is ascending. A run that stopped
                    // early has readings only for its highest setpoints, and only those rows
                    // are written.
                    String results = setpoints[i].ToString("G4") + "," + readings[setpoints.Count - i - 1].ToString("G4");
                    sw.WriteLine(results);
                }
                
                sw.Close();
            }
            catch {
                if (sw != null)
                    sw.Close();
            }


            
        }

        // new tests
        public int run_test(RTG_Interface apollo, 
            String sn, String model_id, Int32 fw_ver, 
            DataGridView dg, 
            bool quick_test, bool run_uncertainty_cycle) { //dataGridView1

            // Returns 0 when every point of every trial passed. It returns 1 when a reading stayed
            // out of tolerance after five tries. It returns 2 for an unparsable reply, a cancelled
            // run or a negative minimum current.
            core_class core_object = new core_class();
            initialize_cs580();

            Int32 result = 0;
            // A negative value means the lookup failed. The floor must be set here because
            // populate_detector_current_list reads it.
            current_floor = core_object.get_device_min_current(model_id);
            if (current_floor < 0) {
                MessageBox.Show("Error obtaining minimum current");
                return 2;
            }

            populate_detector_current_list( model_id, quick_test );

            // optional config of fw ver
            if (fw_ver > 1045) { // for offline mode Cf
                apollo.send_generic_rtgom_command("setconfig 2 1");
                apollo.send_generic_rtgom_command("gc");
            }

            // Uncertainty mode repeats the whole sweep 20 times, appending each trial to one file.
            Int32 num_trials = 
                (run_uncertainty_cycle) ? 20 : 1;

            Int32 cs_pass_cnt = 0;
            // Built once before the loop, so all trials of this run append to the same CSV, while
            // the per-second timestamp separates runs.
            String filename = "eTest_out_" + System.DateTime.Now.ToString("ddMMMyyyy_HHmmss") + ".csv";
            for (int a = 0; a < num_trials; a++) {
                // The grid is rebuilt for each trial with one row per setpoint. An empty list
                // gives an empty grid and no measurements.
                dg.RowCount = detector_current.Count;
                dg.ColumnCount = 3;
                dg.Columns[0].HeaderText = "Set";
                dg.Columns[1].HeaderText = "Measured";
                dg.Columns[2].HeaderText = "Error";

                // populate setpoints to the table
                for (int i = detector_current.Count - 1; i >= 0; i--) {
                    dg.Rows[i].Cells[0].Value = core_object.get_scientific_notation(detector_current[i], 3);
                    dg.Rows[i].Cells[1].Value = "";
                    dg.Rows[i].Cells[2].Value = "";
                }
                dg.Refresh();
                // DoEvents processes pending window messages so the grid repaints during a run
                // that otherwise blocks the UI thread in sleeps.
                Application.DoEvents();

                // Filled from the highest setpoint down, and only with passing points, which is
                // the order send_results_to_file relies on.
                List<Double> readings_list = new List<Double>();
                cs_pass_cnt = 0;
                // Highest setpoint first, so row 0, the zero setpoint, is measured last.
                for (int i = detector_current.Count - 1; i >= 0; i--) {
                    // range float to the right decade
                    Int32 range = cs580_current_range(detector_current[i]);
                    String range_command = "GAIN" + range.ToString();
                    send_text(range_command);
                    // The range gets one second to settle before the current is commanded, then
                    // two more seconds pass before reading.
                    System.Threading.Thread.Sleep(1000);

                    // determine the DC current for RTG-OM
                    range_command = "CURR -" + core_object.get_scientific_notation(detector_current[i], 3);
                    // The setpoint is sent with a leading minus sign, in the notation produced by
                    // get_scientific_notation.
                    send_text(range_command);
                    System.Threading.Thread.Sleep(2000);

                    String percent_diff = null;
                    Double actual_current = 0;
                    // Up to five reads per point. A failing or unparsable read is retried, and the
                    // first passing read is stored and ends the loop. If all five fail, result
                    // keeps the last attempt's code and the point gets no reading.
                    for (int c = 0; c < 5; c++) {
                        String reply = apollo.send_generic_rtgom_command("gc");
                        try {
                            // convert output to a number
                            actual_current = Convert.ToDouble(reply);

                            // the setpoint, in A
                            Double setpoint = detector_current[i];

                            // Above firmware 1041 the reply is scaled by 1e-12 so it compares with
                            // the setpoint in amperes; a reply of 150 becomes 1.5e-10.
                            if (fw_ver > 1041) {
                                actual_current /= 1e12;
                            }

                            // calculate the difference
                            Double percent_error = (Math.Abs(setpoint - actual_current) / setpoint) * 100;
                            // At the zero setpoint this divides by zero and gives a non-finite
                            // value. That row is graded by the separate check below instead.
                            percent_diff = String.Format("{0:N2}%", percent_error);

                            // decide whether we should mark as fail, this is a nice idea but doesn't represent accuracy
                            if (i == 0 && actual_current != 0) {
                                // fail 0 current
                                result = 1;
                                // continue retries the read. Index 0 is the zero setpoint, which
                                // passes only on an exact 0 reading.
                                continue;
                            }
                            else if ((Math.Abs(setpoint - actual_current) > (current_floor / 2))) {
                                if (setpoint <= current_floor * 20 && percent_error > 10.01) {
                                    result = 1;
                                    continue;
                                } else if (setpoint > current_floor * 20 && percent_error > 5.01) {
                                    result = 1;
                                    continue;
                                }
                            }
                            
                            result = 0;

                            readings_list.Add(actual_current);
                            break;
                        }
                        catch {
                            // An unparsable reply sets 2 and retries, and a later passing read
                            // resets result to 0.
                            result = 2;
                        }
                    }
                    // Shows the last parsed value even for a failed point, or 0 if no reply
                    // parsed, in which case percent_diff stays null.
                    dg.Rows[i].Cells[1].Value = core_object.get_scientific_notation(actual_current, 3);
                    dg.Rows[i].Cells[2].Value = percent_diff;
                    dg.Refresh();
                    Application.DoEvents();

                    // Cancellation is checked only after each point, so a stop request waits out
                    // that point's settling and reads.
                    if (g.get_srs_test_active() == false) {
                        apollo.send_generic_rtgom_command("setconfig 2 0"); // reset to default current range
                        result = 2;
                        break;
                    }

                    // A failed point stops the sweep and leaves the lower setpoints unmeasured.
                    if (result != 0)
                        break;
                }

                // Also runs after a failed or cancelled trial, writing only the points collected
                // so far.
                if (run_uncertainty_cycle) {
                    send_results_to_file(filename, 
                        sn, 
                        model_id, 
                        fw_ver.ToString(), 
                        detector_current, 
                        readings_list);
                }

                // A failed or cancelled trial ends the cycle, so its result is the one returned.
                if (result != 0)
                    break;
            }
            
            // Reached after all trials or after the first failing one, so the value returned is
            // the last trial's result.
            send_text("SOUT OFF");
            apollo.send_generic_rtgom_command("setconfig 2 0"); // reset to default current range
            return result;
        }
    }
}
