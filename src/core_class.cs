using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Text;
using System.Data;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using System.Drawing.Imaging;

namespace Apollo
{
    class core_class
    {


        public core_class()
        {
        }

        /// <summary>
		/// Gets the typical rated range for an Apollo model
		/// </summary>
		/// <param name="model_id">
        /// A string of text containing the model ID of the Apollo
		/// </param>
		/// <returns>
		/// Returns the typical minimum current that the model is rated to measure
		/// </returns>
		/// <remarks>
        /// The model ID is masked to its lowest 4 bits, which select
        /// the current range of the model.
		/// </remarks>
        public double get_device_min_current(string model_id)
        {
            double min_current = 0;

            try
            {
                int model_num = Convert.ToInt32(model_id);
                // Only the low 4 bits of the model number pick the range, so model 18 (0x12) gives
                // 2E-9 the same as model 2.
                if ((model_num & 0xF) == 0) { min_current = 20E-9; }
                if ((model_num & 0xF) == 1) { min_current = 200E-12; }
                if ((model_num & 0xF) == 2) { min_current = 2E-9; }
                if ((model_num & 0xF) == 3) { min_current = 20E-12; }
                if ((model_num & 0xF) == 4) { min_current = 50E-12; }
                if ((model_num & 0xF) == 5) { min_current = 10E-12; }
            }
            catch
            {
                // -1 means the model ID is not an integer; -2 means its low 4 bits are outside 0
                // to 5.
                return -1;
            }
            if (min_current == 0)
            {
                return -2;
            }
            return min_current;
        }

        /// <summary>
        /// Gets the typical minimum irradiance that an Apollo can measure.
        /// </summary>
        /// <param name="model_id">
        /// A string of text containing the model ID of the Apollo
        /// </param>
        /// <param name="cal_factor">
        /// A double value containing the Cal Factor of the Apollo
        /// </param>
        /// <returns>
        /// Returns the typical minimum irradiance that the model is rated to measure
        /// </returns>
        /// <remarks>
        /// The model ID is masked to its lowest 4 bits, which select
        /// the current range of the model.
        /// </remarks>
        public double get_device_min_irradiance(string model_id, double cal_factor)
        {
            double min_current = 0;

            try
            {
                int model_num = Convert.ToInt32(model_id);
                if ((model_num & 0xF) == 0) { min_current = 20E-9; }
                if ((model_num & 0xF) == 1) { min_current = 200E-12; }
                if ((model_num & 0xF) == 2) { min_current = 2E-9; }
                if ((model_num & 0xF) == 3) { min_current = 20E-12; }
                if ((model_num & 0xF) == 4) { min_current = 50E-12; }
                if ((model_num & 0xF) == 5) { min_current = 10E-12; }
            }
            catch
            {
                return -1;
            }
            if (min_current == 0)
            {
                return -2;
            }
            // Irradiance is current divided by the cal factor; for example 20E-12 A at a cal
            // factor of 2E-12 gives 10.
            return (min_current/cal_factor);
        }

        /// <summary>
        /// Gets the typical maximum irradiance that an Apollo can measure.
        /// </summary>
        /// <param name="model_id">
        /// A string of text containing the model ID of the Apollo
        /// </param>
        /// <param name="cal_factor">
        /// A double value containing the Cal Factor of the Apollo
        /// </param>
        /// <returns>
        /// Returns the typical maximum irradiance that the model is rated to measure
        /// </returns>
        /// <remarks>
        /// The model ID is masked to its lowest 4 bits, which select
        /// the range of the model.
        /// </remarks>
        public double get_device_max_irradiance(string model_id, double cal_factor)
        {
            double max_value = 0;

            try
            {
                int model_num = Convert.ToInt32(model_id);
                if ((model_num & 0xF) == 0) { max_value = 3000; }
                if ((model_num & 0xF) == 1) { max_value = 300E3; }
                if ((model_num & 0xF) == 2) { max_value = 33E3; }
                if ((model_num & 0xF) == 3) { max_value = 1E6; }
                if ((model_num & 0xF) == 4) { max_value = 10E6; }
                if ((model_num & 0xF) == 5) { max_value = 3.4E6; }
            }
            catch
            {
                return -1;
            }
            if (max_value == 0)
            {
                return -2;
            }
            // Unlike the minimum, this is 1.5 divided by the range value and then by the cal
            // factor; for example range 3000 and cal factor 1E-3 give 1.5/3000/1E-3 = 0.5.
            return (1.50000/max_value/cal_factor);
        }

        public void turn_on_QTH()
        {
            power_relay pr = new power_relay();
            pr.open_relay_port();
            pr.enable_power();
            pr.close_relay_port();
        }

        public void turn_off_QTH()
        {
            power_relay pr = new power_relay();
            pr.open_relay_port();
            pr.disable_power();
            pr.close_relay_port();
        }

        /// <summary>
		/// Sends an RTGOM command to the Apollo to go a little faster than
        /// it normally would
		/// </summary>
		/// <param name="r">
		/// A pointer to an RTG_Interface object instance
		/// </param>
		/// <remarks>
        /// the default serial rate is too low for some applications
		/// </remarks>
        private void enable_fast_clocking(RTG_Interface r)
        {
            if (r != null)
            {
                r.send_generic_rtgom_command("setconfig 2 1");
            }
        }

        /// <summary>
		/// Sends an RTGOM command to the Apollo to go back to its normal serial
        /// rate
		/// </summary>
		/// <param name="r">
		/// A pointer to an RTG_Interface object instance
		/// </param>
		/// <remarks>
        /// see the <c>enable_fast_clocking</c> function
		/// </remarks>
        private void disable_fast_clocking(RTG_Interface r)
        {
            if (r != null)
            {
                r.send_generic_rtgom_command("setconfig 2 0");
            }
        }

        /// <summary>
		/// Gets common data about the Apollo hardware 
		/// </summary>
		/// <param name="r">
		/// A pointer to an RTG_Interface object instance
		/// </param>
        /// 
        /// <param name="fw_version">
        /// 
        /// A string of text containing the firmware version
        /// </param>
        /// 
        /// <param name="model_id">
        /// A string of text containing the model ID of the Apollo
        /// </param>
        /// 
        /// <param name="cal_date">
        /// A string of text containing the calibration date of the Apollo.
        /// </param>
        /// 
        /// <param name="update_secs">
        /// A string of text containing the update period in seconds.
        /// </param>
        /// 
        /// <param name="rf">
        /// 
        /// A string of text containing the Rf value.
        /// </param>
        /// 
        /// <param name="dose_target">
        /// 
        /// A string of text containing the dose target.
        /// </param>
        /// 
        /// <param name="cal_factor">
        /// 
        /// A string of text containing the Cal Factor of the Apollo.
        /// </param>
        /// 
        /// <param name="dose_all_time">
        /// A string of text containing the accumulated dose.
        /// </param>
        /// 
        /// <param name="dose_timeout_secs">
        /// A string of text containing the dose timeout in seconds.
        /// </param>
		/// <returns>0 flag if nothing went wrong reading information, otherwise a flag</returns>
        /// 
		/// <remarks>
        /// <c>See also:</c><see cref="get_apollo_cal_factor"/>
		/// </remarks>
        public int get_apollo_info(RTG_Interface r, 
                                      ref string fw_version,
                                      ref string model_id,
                                      ref string cal_date,
                                      ref string update_secs,
                                      ref string rf,
                                      ref string dose_target,
                                      ref string cal_factor,
                                      ref string dose_all_time,
                                      ref string dose_timeout_secs)
        {
            string buf;

            // The faster rate is kept only for the multi-line "gi" reply and restored right after,
            // before the reply is parsed.
            enable_fast_clocking(r);
            // r is dereferenced here without a null test, even though the clocking helpers check
            // for null.
            buf = r.send_generic_rtgom_cmd_multiline_response("gi");
            disable_fast_clocking(r);
            // A reply containing "-998" is taken as a failed read; the ref strings are then left
            // untouched.
            if (buf.Contains("-998"))
            {
                return 1;
            }
            using (TextFieldParser fields = new TextFieldParser(new StringReader(buf)))
            {
                fields.Delimiters = new[] { "=" };
                string[] input;
                while ((input = fields.ReadFields()) != null)
                {
                    // Lines that do not split into exactly one key and one value are skipped, so a
                    // value holding "=" is dropped; keys not in this list are ignored.
                    if (input.Length == 2)
                    {
                        if (input[0] == "FW") { fw_version = input[1]; }
                        if (input[0] == "ModelID") { model_id = input[1]; }
                        if (input[0] == "CalDate") { cal_date = input[1]; }
                        if (input[0] == "UpdateSecs") { update_secs = input[1]; }
                        if (input[0] == "Rf") { rf = input[1]; }
                        if (input[0] == "DoseTarget") { dose_target = input[1]; }
                        if (input[0] == "CalFactor") { cal_factor = input[1]; }
                        if (input[0] == "DoseAllTime") { dose_all_time = input[1]; }
                        if (input[0] == "DoseTimeoutSecs") { dose_timeout_secs = input[1]; }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the data from the Apollo then filters those fields for the calibration factor.
		/// </summary>
		/// <param name="r">
		/// A pointer to an RTG_Interface object instance
		/// </param>
		/// <returns>A string object containing the cal factor as read from the device
		/// </returns> 
		/// <remarks>
        /// <c>See also:</c><see cref="get_apollo_info"/>
		/// </remarks>
        public string get_apollo_cal_factor(RTG_Interface r)
        {
            string fw_version = null;
            string model_id = null;
            string cal_date = null;
            string update_secs = null;
            string rf = null;
            string dose_target = null;
            string cal_factor = null;
            string dose_all_time = null; 
            string dose_timeout_secs = null;

            if (get_apollo_info(r, 
                                ref fw_version,
                                ref model_id,
                                ref cal_date,
                                ref update_secs,
                                ref rf,
                                ref dose_target,
                                ref cal_factor,
                                ref dose_all_time,
                                ref dose_timeout_secs) == 0)
            {
                // This can still be null if the reply parsed but had no CalFactor line.
                return cal_factor;
            }
            else
            {
                return "Error";
            }
        }

        /// <summary>
        /// Reads the data from the Apollo, filters then decodes it into a double value equivalent cal factors.
		/// </summary>
		/// <param name="r">
		/// A pointer to an RTG_Interface object instance
		/// </param>
		/// <returns>A double value equal to the read calibration factor</returns> 
		/// <remarks>
        /// <c>See also:</c><see cref="get_apollo_info"/>
		/// </remarks>
        public double get_apollo_cal_factor_val(RTG_Interface r)
        {
            string cal_factor = null;
            double cal_factor_val = 0;

            try
            {
                cal_factor = get_apollo_cal_factor(r);
                // The device reports the factor scaled by 1E12, so "2500" becomes 2.5E-9; "Error"
                // or null ends up as -1 through the catch.
                cal_factor_val = Convert.ToDouble(cal_factor) / 1.00E12;
            }
            catch
            {
                return -1;

            }
            return cal_factor_val;
        }

        /// <summary>
        /// Converts a double value to a scientific notation string with a fixed number of significant digits.
        /// </summary>
        /// <param name="value">
        /// A double precision floating point value for conversion
        /// </param>
        /// <param name="sig_figs">
        /// An integer value containing the number of requested significant figures
        /// in the string resulting from conversion. Use 0-3.
        /// </param>
        /// <returns>
        /// Returns a string containing the scientific notation as specified by the argument list.
        /// </returns>
        /// <remarks>
        /// <c>Examples:</c>
        /// 
        /// 123 with 0 => 1e02<br />
        /// 123 with 1 => 1.2e02<br />
        /// 123 with 2 => 1.23e02<br />
        /// 123 with 3 => 1.230e02
        /// </remarks>
        public string get_scientific_notation(double value, int sig_figs)
        {
            string stval = null;
            int exponent = 0;
            double digits = 0;

            if (value > 0)
            {
                // The exponent is the power of ten of the leading digit; for example 123 gives 2,
                // so digits becomes 1.23.
                exponent = (int)Math.Floor(Math.Log10(value));
                // The power of ten is cast to float, so digits can carry float rounding error.
                digits = value * (float)Math.Pow(10, -exponent);
                // This catches the case where the digits come out at 10 or more and moves one
                // power of ten into the exponent.
                if (digits >= 10)
                {
                    digits /= 10;
                    exponent += 1;
                }
            }
            // A sig_figs outside 0 to 3 returns null, except for a zero value, which returns the
            // fixed string.
            switch (sig_figs)
            {
                case 0:
                    stval = String.Format("{0:0}e{1:0#}", digits, exponent);
                    break;
                case 1:
                    stval = String.Format("{0:0.0}e{1:0#}", digits, exponent);
                    break;
                case 2:
                    stval = String.Format("{0:0.#0}e{1:0#}", digits, exponent);
                    break;
                case 3:
                    stval = String.Format("{0:0.##0}e{1:0#}", digits, exponent);
                    break;
            }
            // Zero is replaced at the end because Log10 is never taken for it; negative values
            // skip scaling and print as 0e00 style strings.
            if (value == 0)
            {
                stval = "0.000e00";
            }
            return stval;
        }

        /// <summary>
        /// Converts a double value to a number with a specified number of significant digits.
        /// </summary>
        /// <param name="value">
        /// A double precision floating point value for conversion
        /// </param>
        /// <param name="sig_figs">
        /// An integer value containing the number of requested significant figures
        /// in the string resulting from conversion. Use 0-3.
        /// </param>
        /// <returns>
        /// Returns a string containing the desired significant digits.
        /// </returns>
        public string get_number(double value, int sig_figs)
        {
            string ret_str = "";

            switch (sig_figs)
            {
                case 0:
                    ret_str = String.Format("{0:0}", value);
                    break;
                case 1:
                    ret_str = String.Format("{0:0.0}", value);
                    break;
                case 2:
                    ret_str = String.Format("{0:0.#0}", value);
                    break;
                case 3:
                    ret_str = String.Format("{0:0.##0}", value);
                    break;
            }
            return ret_str;
        }

        /// <summary>
        /// Returns a full file path to a file with a unique name.
        /// </summary>
        /// <param name="glb">
        /// A handle to a globals_class instance (class which maintains all of
        /// the global data for this software).
        /// </param>
        /// <returns>
        /// A string value containing the full path to a unique file.
        /// </returns>
        /// <remarks>
        /// This function returns a full file path in the given sub-folder of the
        /// home directory, built from the given prefix and extension, with a date
        /// and time code added when an automatic file name is requested.<br></br>
        /// A call to this function also creates all of the subfolders specified by the arguments.
        ///
        /// <c>See also:</c><see cref="globals_class.get_home_directory"/>
        /// </remarks>
        public string get_file_name(globals_class glb, string sub_folder,
                                    string prefix, string extension, bool auto_file_name)
        {
            try
            {
                // The home directory from glb is relative to the user's Documents folder; any
                // error building the path returns the text "Error" as the path, not an exception.
                string combined_path = Path.Combine(Path.Combine(Environment.GetFolderPath
                (Environment.SpecialFolder.Personal), glb.get_home_directory()), sub_folder);
                if (!Directory.Exists(combined_path))
                {
                    Directory.CreateDirectory(combined_path);
                }
                string filename;
                if (auto_file_name)
                {
                    // The timestamp resolves to seconds, so two automatic names requested within
                    // the same second are the same path.
                    filename = prefix + " " + DateTime.Now.ToString("dd-MMM-yyyy HHmmss") + "." + extension;
                }
                else
                {
                    filename = prefix + "." + extension;
                }
                return Path.Combine(combined_path, filename);
            }
            catch
            {
                return "Error";
            }
        }

        /// <summary>
        /// Reads the network address file and reports the two values IP addresses and ports in the
        /// arguments of the function.
        /// </summary>
        /// <param name="g">Globals class file</param>
        /// <param name="IP_address">Return list of IP addresses</param>
        /// <param name="udp_port">Return list of udp ports</param>
        /// <remarks>
        /// This function opens the network address file and parses it into two lists. The function returns
        /// success or failure as an integer value.<br></br>
        /// 
        /// <c>See also:</c><see cref="get_file_name"/>
        /// </remarks>
        public int read_network_address_file(globals_class g, ref List<string> IP_address, ref List<string> udp_port)
        {
            List<string> ip_adrs = new List<string>();
            List<string> ports = new List<string>();

            StreamReader sr = null;
            try
            {
                sr = new StreamReader(get_file_name(g, "Inventory", "wireless device list", "csv", false));
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Each line must hold an address and a port separated by a comma; a line
                    // without a comma aborts the read and leaves both ref lists unchanged.
                    string[] input_strings = line.Split(',');
                    ip_adrs.Add(input_strings[0]);
                    ports.Add(input_strings[1]);
                }
                sr.Close();

            }
            catch
            {
                if (sr != null) { sr.Close(); }
                return 1;
            }
            // The ref lists are replaced only after the whole file has been read, so a failure
            // leaves the caller's lists as they were.
            IP_address = ip_adrs;
            udp_port = ports;
            return 0;
        }

        public void apply_device_settings(Multi_Device md, RTG_Interface rtg, globals_class g)
        {
            rtg.setirrthresholdlow(g.get_irr_threshold_low());
            rtg.setpowerofftimer(g.get_power_off_timer());
            rtg.setthresholdpause(g.get_threshold_pause());
            // One ID a line, stored in flash; an empty line keeps its slot empty.
            rtg.setdeviceids(g.get_dev_ids_tb_contents().Replace("\r", "").Split('\n').ToList(), true);
        }

        /// <summary>
        /// Converts a collection of a table (DataTable) to a CSV formatted string.
        /// If there is no data in the table, the resulting string contains the column list only.
        /// </summary>
        public string datatable_to_CSV(DataTable dt)
        {
            // Build the string, columns first
            StringBuilder strb = new StringBuilder();
            for (int col = 0; col < dt.Columns.Count; col++)
            {
                strb.Append(dt.Columns[col].ColumnName);
                strb.Append(col == dt.Columns.Count - 1 ? "\n" : ",");
            }

            // Now data
            foreach (DataRow dr in dt.Rows)
            {
                for (int col = 0; col < dt.Columns.Count; col++)
                {
                    // Values are written unquoted, so a comma inside a value shifts the columns.
                    strb.Append(dr[col].ToString());
                    strb.Append(col == dt.Columns.Count - 1 ? "\n" : ",");
                }
            }
            return strb.ToString();
        }

        /// <summary>
        /// Converts a collection of a table (DataSet) to a complex CSV formatted string.
        /// If there is no data in the table, the resulting string contains the column list of the all 
        /// of the tables as in the above 'DataTable' version of 'datatable_to_CSV'
        /// </summary>
        public string dataset_to_CSV(DataSet ds)
        {
            string csv_result = null;
            for (int i = 0;i<ds.Tables.Count;i++)
            {
                // Tables are joined with no separator line; each one starts with its own header
                // row.
                csv_result += datatable_to_CSV(ds.Tables[i]);
            }
            return csv_result;
        }

        /// <summary>
        /// Saving a chart in a complext CSV file.
        /// </summary>
        /// <remarks>
        /// This file creates a save file dialog for an extension *.csv, and then writes the values
        /// of the MenuItem's chart to the chosen file
        /// </remarks>
        public void save_chart_to_CSV(Object sender, EventArgs e)
        {

            SaveFileDialog saveFileDialog = new SaveFileDialog();

            saveFileDialog.Filter = "CSV File|*.csv";
            saveFileDialog.CheckFileExists = false;  // Make sure we can create it
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Works only when raised from a MenuItem of a ContextMenu whose source control
                    // is a Chart.
                    Chart chart = (Chart)((MenuItem)sender).GetContextMenu().SourceControl;
                    DataSet ds = chart.DataManipulator.ExportSeriesValues();
                    for (int i = 0;i<ds.Tables.Count;i++)
                    {
                        // Every exported table is expected to have at least two columns; fewer
                        // throws and shows the error message.
                        ds.Tables[i].Columns[0].ColumnName = "Time(s)";
                        ds.Tables[i].Columns[1].ColumnName = "W/cm2";
                    }
                    string outputCsv = dataset_to_CSV(ds);
                    File.WriteAllText(saveFileDialog.FileName, outputCsv);
                }
                catch
                {
                    MessageBox.Show("Error saving to CSV");
                }
            }
        }

        /// <summary>
        /// Saving a chart to the clipboard.
        /// </summary>
        /// <remarks>
        /// This file saves the MenuItem's chart to an external image on an image stream, which is
        /// subsequently converted to a bitmap, and saved to the clipboard
        /// </remarks>
        public void save_chart_to_clipboard(Object sender, EventArgs e)
        {
            Chart chart = (Chart)((MenuItem)sender).GetContextMenu().SourceControl;
            MemoryStream ms = new MemoryStream();
            chart.SaveImage(ms, ImageFormat.Bmp);
            Clipboard.SetImage(new System.Drawing.Bitmap(ms));
        }

        /// <summary>
        /// Sets up a chart instance with an area and a legend.
        /// </summary>
        /// <param name="c">A reference to the chart.</param>
        /// <param name="chart_title">A string containing the chart title.</param>
        /// <param name="series_name">A string containing an initial series name, can be null</param>

        public void configure_generic_chart(Chart c, string chart_title, string series_name)
        {
            ChartArea cha = new ChartArea();
            Legend le = new Legend();
            Series se;
            Title ti;

            if (series_name != null)
            {
                se = new Series();
                se.Name = series_name;
                c.Series.Add(se);
            }
            ti = new Title();
            cha.Name = "ChartArea1";
            c.ChartAreas.Add(cha);
            c.Legends.Add(le);
            le.Docking = Docking.Bottom;
            c.Location = new Point(0, 0);
            c.Name = "chart1";
            ti.Name = "Title1";
            ti.Text = chart_title;
            c.Titles.Add(ti);
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        }

        /// <summary>
        /// Record just the cal factor changes in a log file.
        /// </summary>
        /// <param name="glb">
        /// A handle to a globals_class instance (class which maintains all of
        /// the global data for this software).
        /// </param>
        /// <param name="sub_folder">
        /// A string of text for the sub folder in the Recording folder
        /// </param>
        /// <param name="prefix">
        /// A string of text for the prefix
        /// </param>
        /// <param name="extension">
        /// A string of text for the file extension
        /// </param>
        /// <param name="sn">
        /// A string of text of the device serial number
        /// </param>
        /// <param name="cal_irr">
        /// A string of text of the device cal_irr
        /// </param>
        /// <param name="cal_factor">
        /// A string of text of the device cal_factor
        /// </param>
        /// <param name="cal_source">
        /// A string of text of the device cal_source
        /// </param>
        public void record_cal_factor_change(globals_class glb, string sub_folder, string prefix,
                                             string extension, string sn, string cal_irr, string cal_factor, string cal_source)
        {
            StreamWriter wr;
            try
            {
                string combined_path = Path.Combine(Path.Combine(Environment.GetFolderPath
                (Environment.SpecialFolder.Personal), glb.get_home_directory()), sub_folder);
                if (!Directory.Exists(combined_path))
                {
                    Directory.CreateDirectory(combined_path);
                }
                string filename = prefix + "." + extension;
                string full_name = Path.Combine(combined_path, filename);
                bool newfile = false;
                // The existence check comes before opening for append, so the header line is
                // written only when the file is first created.
                if (!File.Exists(full_name))
                {
                    newfile = true;
                }
                // The writer is closed even when a write throws.
                using (wr = new StreamWriter(full_name, true))
                {
                    if (newfile)
                    {
                        wr.WriteLine("Date,SerialNumber,CalFactorValue,CalIrradiance,CalSource");
                    }
                    // Columns are written in the order date, serial number, cal factor, cal
                    // irradiance, source, matching the header and not the argument order.
                    string line = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff") + ",";
                    line = line + sn + ",";
                    line = line + cal_factor + ",";
                    line = line + cal_irr + ",";
                    line = line + cal_source;
                    wr.WriteLine(line);
                    wr.Close();
                }
            }
            catch
            {
            }
        }
    }
}
