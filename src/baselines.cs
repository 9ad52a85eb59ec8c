/*
 * Loads stored baseline recordings for one device ID through RTG_Interface.getbaselines, parses
 * them into baseline_info records, sorts them by date and stacks one chart per record down the tab
 * page. Each chart title carries the record's metadata as "Name=value" pairs joined by ';', and
 * save_metadata_and_chart_to_CSV reads those pairs back out of the title. One context menu shared
 * by all charts exports either the right-clicked chart or every record side by side to CSV. All
 * loading happens in the constructor; a read or parse failure shows a message and adds no charts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;
using System.IO;
using System.Data;
using System;

namespace Apollo
{
    class baselines
    {
        TabPage tp;
        int chart_type;
        string core_root_dir;
        private List<Chart> charts;
        string device_id;
        List<baseline_info> bl_data;
        /// <summary>
        /// One record: seven header values followed by 250 irradiance samples, with x_values
        /// holding times spread evenly from 0 to dose_time.
        /// </summary>
        private struct baseline_info
        {
            public DateTime baseline_date;
            public int add_on_num;
            public string add_on_name;
            public double dose;
            public double dose_time;
            public double peak_irradiance;
            public double device_temp;
            public List<double> x_values;
            public List<double> y_values;
        }
        /// <summary>
        /// chart_type_in selects line charts for 0 and column charts for any other value.
        /// </summary>
        public baselines(string core_root, TabPage tab_page, string dev_id, RTG_Interface rtg, int chart_type_in)
        {
            tp = tab_page;
            chart_type = chart_type_in;
            charts = new List<Chart>();
            core_root_dir = core_root;
            device_id = dev_id;
            bl_data = new List<baseline_info>();

            // The menu is shared, so its handlers find the clicked chart through the menu's
            // SourceControl instead of holding a chart reference.
            ContextMenu cm = new ContextMenu();
            core_class core_c = new core_class();
            cm.MenuItems.Add("Copy to Clipboard", new EventHandler(core_c.save_chart_to_clipboard));
            cm.MenuItems.Add("Save to CSV", new EventHandler(save_metadata_and_chart_to_CSV));
            cm.MenuItems.Add("Save all to CSV", new EventHandler(save_all_charts_to_CSV));
            // Removes controls from the end until eight remain, clearing charts appended by an
            // earlier load while keeping the page's first eight controls.
            while (tp.Controls.Count > 8)
            {
                tp.Controls.RemoveAt(tp.Controls.Count - 1);
            }
            Application.DoEvents();

            List<string> baseline_data = new List<string>();
            // A nonzero return and an empty list give the same message.
            if (rtg.getbaselines(device_id, ref baseline_data) != 0)
            {
                MessageBox.Show("Error reading data or no baselines found for this device ID.");
                return;
            }
            if (baseline_data.Count == 0)
            {
                MessageBox.Show("Error reading data or no baselines found for this device ID.");
                return;
            }
            if (move_baseline_data_to_structure(baseline_data) != 0)
            {
                MessageBox.Show("Error parsing data.");
                return;
            }
            // Parsing can succeed yet load nothing, because blocks that fail to convert are
            // skipped rather than reported.
            if (bl_data.Count == 0)
            {
                MessageBox.Show("No baselines found for this device ID.");
                return;
            }
            // sort bl_data chronologically
            bl_data.Sort(delegate (baseline_info s1, baseline_info s2)
            {
                
                // List.Sort is not stable, so records with equal dates may appear in any order.
                return s1.baseline_date.CompareTo(s2.baseline_date);
            }
           );

            #region make charts
            for (int i = 0; i < bl_data.Count; i++)
            {
                Chart c = new Chart();
                charts.Add(c);
                // Carriage returns are stripped from the name; values must not contain ';' or '=',
                // because the single-chart CSV export splits the title on those characters.
                string chart_title = "Device ID=" + dev_id + "; Add On=" + bl_data[i].add_on_num + "; Add On Name=" + bl_data[i].add_on_name.Replace("\r", "") + "; Date=" + bl_data[i].baseline_date + "; Dose=" + bl_data[i].dose+ 
                    "; Dose Time=" + bl_data[i].dose_time + "; Peak Irr=" + bl_data[i].peak_irradiance;
                core_c.configure_generic_chart(charts[i], chart_title, "Data");
                // Charts are 300 px tall and placed at 310 px steps from y=50, e.g. the third
                // chart (i=2) starts at y=670.
                charts[i].Location = new Point(0, 50 + (i * 310));
                charts[i].Size = new Size(tp.Width, 300);
                charts[i].ChartAreas[0].AxisX.LabelStyle.Format = "{0:0.00}";
                // A tenth of the dose time gives ten grid steps, e.g. 60 s gives a step of 6 s; a
                // zero dose time leaves the interval as configured.
                if (bl_data[i].dose_time > 0)
                {
                    charts[i].ChartAreas[0].AxisX.MajorGrid.Interval = bl_data[i].dose_time / 10;
                    charts[i].ChartAreas[0].AxisX.Interval = bl_data[i].dose_time/10;
                }
                charts[i].ChartAreas[0].AxisX.Title = "Time (seconds)";
                charts[i].ChartAreas[0].AxisY.Title = "Irradiance (W/cm2)";
                charts[i].ContextMenu = cm;
                tp.Controls.Add(charts[i]);
                charts[i].Series[0].Points.DataBindXY(bl_data[i].x_values, bl_data[i].y_values);
                foreach (var series in charts[i].Series)
                {
                    if (chart_type == 0)
                    {
                        series.ChartType = SeriesChartType.Line;
                    }
                    else
                    {
                        series.ChartType = SeriesChartType.Column;
                    }
                    series.BorderWidth = 3;
                    // #SER, #VALX and #VALY are chart keywords for the series name and the point's
                    // X and Y; X is shown with two decimals.
                    series.ToolTip = "#SER: #VALX{0.00}, #VALY";
                    series.Font = new Font("Consolas", 8);
                }

            }
            #endregion
        }
        public void save_metadata_and_chart_to_CSV(Object sender, EventArgs e)
        {
            string data = null;
            core_class core_c = new core_class();
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "CSV File|*.csv";
            saveFileDialog1.CheckFileExists = false;
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Walks from the clicked menu item to its context menu, then to the chart the
                    // menu was opened on.
                    Chart this_chart = (Chart)(((MenuItem)sender).GetContextMenu()).SourceControl;
                    string[] metadata = this_chart.Titles[0].Text.Split(';');
                    foreach (string md in metadata)
                    {
                        // Each pair becomes a CSV row, e.g. " Dose=1.5" becomes "Dose,1.5"; Trim
                        // drops the space left after each ';'.
                        string[] md_line = md.Trim().Split('=');
                        data += md_line[0] + "," + md_line[1] + "\n";
                        if (md_line[0] == "Dose Time")
                        {
                            double max_x_range = Convert.ToDouble(md_line[1]);
                        }
                            
                    }                    
                    // Each series becomes a table whose first two columns hold X and Y; they are
                    // renamed here to the time and irradiance headings.
                    DataSet ds = this_chart.DataManipulator.ExportSeriesValues();
                    for (int i = 0; i < ds.Tables.Count; i++)
                    {
                        ds.Tables[i].Columns[0].ColumnName = "Time(s)";
                        ds.Tables[i].Columns[1].ColumnName = "W/cm2";
                    }

                    data += core_c.dataset_to_CSV(ds);
                    File.WriteAllText(saveFileDialog1.FileName, data);
                }
                catch
                {
                    MessageBox.Show("Error saving to CSV");
                }
            }
        }
        /// <summary>
        /// Builds one CSV row for one header field across all records: a label, then each value
        /// separated by ",,", e.g. doses 1.2, 3.4 and 5.6 give "Dose,1.2,,3.4,,5.6". The doubled
        /// commas put record j in column 1+2j, the same column as its Time(s) heading in
        /// save_all_charts_to_CSV.
        /// </summary>
        private string CSV_metadata(int var_id)
        {
            string data = null;
            switch (var_id)
            {
                case 0:
                    data += "Add On Number,";
                    break;
                case 1:
                    data += "Add On Name,";
                    break;
                case 2:
                    data += "Acquisition Time Stamp,";
                    break;
                case 3:
                    data += "Dose,";
                    break;
                case 4:
                    data += "Dose Time,";
                    break;
                case 5:
                    data += "Peak Irradiance,";
                    break;
            };
            for (int i = 0; i < bl_data.Count; i++)
            {
                switch (var_id)
                {
                    case 0:
                        data += bl_data[i].add_on_num;
                        break;
                    case 1:
                        data += bl_data[i].add_on_name.Replace("\r","");
                        break;
                    case 2:
                        data += bl_data[i].baseline_date;
                        break;
                    case 3:
                        data += bl_data[i].dose;
                        break;
                    case 4:
                        data += bl_data[i].dose_time;
                        break;
                    case 5:
                        data += bl_data[i].peak_irradiance;
                        break;
                };
                if (i < bl_data.Count - 1)
                {
                    data += ",,";
                }
            }
            return data;
        }
        /// <summary>
        /// Writes every record side by side: a Device ID row, six metadata rows from CSV_metadata,
        /// a heading row, then one row per sample index with each record's time and irradiance as a
        /// column pair after an empty first column.
        /// </summary>
        public void save_all_charts_to_CSV(Object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "CSV File|*.csv";
            saveFileDialog1.CheckFileExists = false;
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {   

                    StreamWriter sw = new StreamWriter(saveFileDialog1.FileName, false);
                    
                    string next_line = "Device ID,";
                    for (int i = 0; i < bl_data.Count; i++)
                    {
                        next_line += device_id;
                        if (i < bl_data.Count - 1)
                        {
                            next_line += ",,";
                        }
                    }
                    sw.WriteLine(next_line);

                    for (int i = 0; i < 6; i++)
                    {
                        sw.WriteLine(CSV_metadata(i));
                    }

                    next_line = ",";
                    for (int i = 0; i < bl_data.Count; i++)
                    {                        
                        next_line += "Time(s),W/cm2";
                        if (i < bl_data.Count - 1)
                        {
                            next_line += ",";
                        }
                    }
                    sw.WriteLine(next_line);

                    // The row count comes from the first record, which fits every record because
                    // load_bl_struct gives each one 250 samples; with no records bl_data[0] throws
                    // and the catch shows the error.
                    for(int i = 0; i < bl_data[0].x_values.Count; i++)
                    {
                        next_line = ",";
                        for (int j = 0; j < bl_data.Count; j++)
                        {
                            next_line += bl_data[j].x_values[i] + "," + bl_data[j].y_values[i];
                            if (j < bl_data.Count - 1)
                            {
                                next_line += ",";
                            }
                        }
                        sw.WriteLine(next_line);
                    }

                    sw.Close();
                }
                catch
                {
                    MessageBox.Show("Error saving to CSV");
                }
            }
        }
        /// <summary>
        /// Reads the 257 lines starting at idx, which is the "Add On" line, and takes the second
        /// comma-separated field of each: seven header values, then 250 samples. Returns 1 on any
        /// exception, such as fewer than 257 lines remaining, a line without a comma or a value
        /// that does not convert; the caller then drops the partly filled record.
        /// </summary>
        private int load_bl_struct(ref baseline_info bl_in, List<string> bd, int idx)
        {
            List<string> struct_substr = new List<string>();
            try
            {
                // first 7 values are info about the baseline
                for (int i = idx; i < idx + 250 + 7; i++)
                {
                    string[] s = bd[i].Split(',');
                    struct_substr.Add(s[1]);
                }   // extracted a subset of strings from the larger data set.  
                //By treating them as strings, we can avoid data set range offsset issues and just convert it with a simple call to the appropriate Convert function.

                bl_in.add_on_num = Convert.ToInt32(struct_substr[0]);
                bl_in.add_on_name = struct_substr[1];
                bl_in.baseline_date = Convert.ToDateTime(struct_substr[2]);
                bl_in.dose = Convert.ToDouble(struct_substr[3]);
                bl_in.dose_time = Convert.ToDouble(struct_substr[4]);
                bl_in.peak_irradiance = Convert.ToDouble(struct_substr[5]);
                bl_in.device_temp = Convert.ToDouble(struct_substr[6]);

                bl_in.x_values = new List<double>();
                bl_in.y_values = new List<double>();

                // rest is the actual graph data
                for (int i = 0; i < 250; i++)
                {
                    // i/249 runs from 0 to 1, so with a dose time of 249 s the samples fall at 0,
                    // 1, 2 ... 249 s.
                    double x = (double)i / 249 * bl_in.dose_time;
                    double y = Convert.ToDouble(struct_substr[i + 7]);

                    bl_in.x_values.Add(x);
                    bl_in.y_values.Add(y);
                }

            }
            catch
            {
                return 1;
            }
            return 0;
        }

        // parse big string into the bl_data structs
        //NOTE: assumes that all contents in baseline_data and bl_data are in chronological order
        private int move_baseline_data_to_structure(List<string> bd)
        {
            try
            {
                for (int i = 0; i < bd.Count; i++)
                {
                    string[] line_parse = bd[i].Split(',');
                    if (line_parse[0] == "Add On")
                    {
                        baseline_info bl_local = new baseline_info();
                        if (load_bl_struct(ref bl_local, bd, i) == 0)
                        {
                            bl_data.Add(bl_local);
                        }
                    }
                }
            }
            catch
            {
                return 1;
            }
            return 0;
        }
    }
}
