/*
 * Drives a live-readout tab page. enumerate_controls finds the page's controls by name once. Each
 * later call to process_gc_update stores a sample, scales irradiance and dose to the selected
 * unit, refreshes the text boxes and appends one point to the chart. The chart history is two
 * parallel lists of values and of minutes since gc_start_time. Only clear_graph_data empties them,
 * so each update adds one point. set_mode switches the layout between showing and hiding the
 * current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Apollo
{
    public class gc_updates
    {

        private TabPage tp;

        private RadioButton units_watts_rb;
        private RadioButton units_mwatts_rb;
        private RadioButton units_uwatts_rb;
        private RadioButton graph_irradiance_rb;
        private RadioButton graph_dose_rb;

        private Label current_units_label;
        private Label max_current_units_label;
        private Label irradiance_units_label;
        private Label dose_units_label;
        private Label saturation_label;
        private Label sampling_status_label;
        private Label big_irradiance_label;
        private Label big_dose_label;

        private TextBox current_tb;
        private TextBox max_current_tb;
        private TextBox irradiance_tb;
        private TextBox dose_tb;
        
        private CheckBox display_irradiance_cb;
        private CheckBox display_dose_cb;
        private CheckBox record_to_file_cb;

        private System.Windows.Forms.DataVisualization.Charting.Chart gc_chart;

        /// <summary>
        /// Hold the latest sample. adjust_for_units rescales irradiance and dose in place, while
        /// current and max current are shown unscaled.
        /// </summary>
        private double sampled_current;
        private double sampled_max_current;
        private double sampled_irr;
        private double sampled_dose;

        /// <summary>
        /// Parallel lists: entry i of graph_data is plotted at minutes_from_start[i], so both lists
        /// must change together.
        /// </summary>
        private System.Collections.Generic.List<double> graph_data;
        private System.Collections.Generic.List<double> minutes_from_start;
        /// <summary>
        /// X-axis origin, set by clear_graph_data or by set_start_time.
        /// </summary>
        private System.DateTime gc_start_time;

        //------------------------------------------------------------------
        public gc_updates(TabPage form_tab_page)
        {
            tp = form_tab_page;
            enumerate_controls();
            graph_data = new System.Collections.Generic.List<double>();
            minutes_from_start = new System.Collections.Generic.List<double>();
        }

        //------------------------------------------------------------------
        private void enumerate_controls()
        {
            // Loop through single textboxes ----------------------------
            foreach (TextBox t in tp.Controls.OfType<TextBox>()) {
                // Text boxes, labels and the chart are searched only among direct children of the
                // tab page, so each named control must sit directly on the page.
                if (t.Name == "gc_current_tb") { current_tb = t; }
                if (t.Name == "gc_max_current_tb") { max_current_tb = t; }
                if (t.Name == "gc_irradiance_tb") { irradiance_tb = t; }
                if (t.Name == "gc_dose_tb") { dose_tb = t; }
            }
            // Now loop through labels ----------------------------------
            foreach (Label l in tp.Controls.OfType<Label>()) {
                if (l.Name == "gc_current_units_label") { current_units_label = l; }
                if (l.Name == "gc_max_current_units_label") { max_current_units_label = l; }
                if (l.Name == "gc_irradiance_units_label") { irradiance_units_label = l; }
                if (l.Name == "gc_dose_units_label") { dose_units_label = l; }
                if (l.Name == "gc_saturation_label") { saturation_label = l; }
                if (l.Name == "gc_sampling_status_label") { sampling_status_label = l; }
                if (l.Name == "gc_irradiance_label") { big_irradiance_label = l; }
                if (l.Name == "gc_dose_label") { big_dose_label = l; }
            }
            // And now charts --------------------------------------------
            foreach (Chart c in tp.Controls.OfType<Chart>()) {
                if (c.Name == "gc_chart") { gc_chart = c; }
            }
            // Loop through individual groupboxen
            foreach (GroupBox gb1 in tp.Controls.OfType<GroupBox>()) {
                // Iterate through second level groupboxes
                foreach (GroupBox gb in gb1.Controls.OfType<GroupBox>()) {
                    // Check boxes and radio buttons are found only exactly two group boxes deep,
                    // inside a group box that sits directly on the page.
                    foreach (CheckBox cb in gb.Controls.OfType<CheckBox>()) {
                        if (cb.Name == "gc_display_irradiance_cb") { display_irradiance_cb = cb; }
                        if (cb.Name == "gc_display_dose_cb") { display_dose_cb = cb; }
                        if (cb.Name == "gc_record_to_file_cb") { record_to_file_cb = cb; }
                    }
                    foreach (RadioButton rb in gb.Controls.OfType<RadioButton>()) {
                        if (rb.Name == "gc_units_watts_rb") { units_watts_rb = rb; }
                        if (rb.Name == "gc_units_mwatts_rb") { units_mwatts_rb = rb; }
                        if (rb.Name == "gc_units_uwatts_rb") { units_uwatts_rb = rb; }
                        if (rb.Name == "gc_graph_irradiance_rb") { graph_irradiance_rb = rb; }
                        if (rb.Name == "gc_graph_dose_rb") { graph_dose_rb = rb; }
                    }
                }
            }
        }
        //------------------------------------------------------------------
        public void set_mode(int mode_val)
        {
            // Mode 0 shows the current fields and places the chart at y 174 with height 153. Any
            // other value hides those fields and grows the chart upward to y 91 with height 232,
            // so its bottom edge moves only from 327 to 323.
            if (mode_val == 0) // Tx output mode
            {
                gc_chart.Location = new System.Drawing.Point(8, 174);
                gc_chart.Size = new System.Drawing.Size(692, 153);
                current_tb.Visible = true;
                max_current_tb.Visible = true;
                current_units_label.Visible = true;
                max_current_units_label.Visible = true;
            } else
            {
                gc_chart.Location = new System.Drawing.Point(8, 91);
                gc_chart.Size = new System.Drawing.Size(692, 232);
                current_tb.Visible = false;
                max_current_tb.Visible = false;
                current_units_label.Visible = false;
                max_current_units_label.Visible = false;
            }
        }
        //------------------------------------------------------------------
        public void set_start_time(DateTime start_time)
        {
            // Moves the origin without clearing the history, so existing points keep their stored
            // minutes.
            gc_start_time = start_time;
        }
        //------------------------------------------------------------------
        public void clear_graph_data()
        {
            // Empties both lists together and restarts the time origin at the current time.
            graph_data.Clear();
            minutes_from_start.Clear();
            gc_start_time = DateTime.Now;
        }
        //------------------------------------------------------------------
        //------------------------------------------------------------------
        public void process_gc_update(double current, double max_current, double irr, double dose)
        {
            sampled_current = current;
            sampled_max_current = max_current;
            sampled_irr = irr;
            sampled_dose = dose;
            // Order matters: scaling must run before the text boxes and the chart read the sampled
            // values.
            adjust_for_units();
            update_text_boxes();
            update_chart();
        }
        //------------------------------------------------------------------
        private void adjust_for_units()
        {
            // Watts needs no scaling, while the milli and micro cases multiply by 1000 and 1e6, so
            // 2.5e-6 W/cm2 shows as 2.5 uW/cm2. The fields are overwritten on every update, so the
            // scaling never compounds.
            if (units_watts_rb.Checked) {
                irradiance_units_label.Text = "W/cm2";
                dose_units_label.Text = "J/cm2";
            }
            if (units_mwatts_rb.Checked) {
                irradiance_units_label.Text = "mW/cm2";
                dose_units_label.Text = "mJ/cm2";
                sampled_irr = sampled_irr * 1000.0;
                sampled_dose = sampled_dose * 1000.0;
            }
            if (units_uwatts_rb.Checked) {
                irradiance_units_label.Text = "uW/cm2";
                dose_units_label.Text = "uJ/cm2";
                sampled_irr = sampled_irr * 1000000.0;
                sampled_dose = sampled_dose * 1000000.0;
            }
        }
        //------------------------------------------------------------------
        private void update_chart()
        {
            // The value is chosen when it is added, so stored points keep the quantity and unit
            // they had. Changing the graph or unit choice mid-run affects only new points.
            if (graph_irradiance_rb.Checked) { graph_data.Add(sampled_irr); }
            else { graph_data.Add(sampled_dose); }

            // Minutes since gc_start_time: 90 seconds after it gives 1.5.
            TimeSpan duration = DateTime.Now - gc_start_time;
            double minute_diff = duration.TotalMinutes;
            minutes_from_start.Add(minute_diff);

            // The series is rebuilt from the whole history on every update and replaces any series
            // already on the chart.
            Series series1 = new Series("Series1");
            series1.ChartType = SeriesChartType.Line;

            series1.Points.DataBindXY(minutes_from_start, graph_data);
            gc_chart.Series.Clear();
            gc_chart.Series.Add(series1);
            // Resetting auto values lets the axes rescale to the new data.
            gc_chart.ResetAutoValues();

            gc_chart.Titles.Clear();

            string graph_axis_title;
            if (graph_irradiance_rb.Checked) { graph_axis_title = "Irradiance"; }
            else { graph_axis_title = "Dose"; }
            gc_chart.Titles.Add(graph_axis_title);

            gc_chart.ChartAreas[0].AxisX.Title = "Minutes";
            // X labels show minutes to one decimal place.
            gc_chart.ChartAreas[0].AxisX.LabelStyle.Format = "{0:0.0}";
            gc_chart.ChartAreas[0].AxisY.Title = graph_axis_title;
            gc_chart.ChartAreas[0].AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            gc_chart.ChartAreas[0].AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;

        }
        //------------------------------------------------------------------
        private void update_text_boxes()
        {
            // Check for visibility of numerics
            irradiance_tb.Visible = display_irradiance_cb.Checked;
            // Each display check box shows or hides its value box, units label and large label
            // together.
            irradiance_units_label.Visible = display_irradiance_cb.Checked;
            big_irradiance_label.Visible = display_irradiance_cb.Checked;

            dose_tb.Visible = display_dose_cb.Checked;
            dose_units_label.Visible = display_dose_cb.Checked;
            big_dose_label.Visible = display_dose_cb.Checked;

            // Values are shown to four significant digits. The two current values appear as passed
            // in, with no unit scaling.
            current_tb.Text = sampled_current.ToString("g4");
            max_current_tb.Text = sampled_max_current.ToString("g4");
            irradiance_tb.Text = sampled_irr.ToString("g4");
            dose_tb.Text = sampled_dose.ToString("g4");
        }
    }
}
