/*
 * Runs a cosine-response sweep. A stepper motor rotates a meter from -90 to +90 degrees in
 * 5-degree stops, and the current is read at each stop from either the passed-in Apollo handle or
 * an ILT2500 found over RTG_BT. The readings go to a live chart, normalized against a reference
 * cosine curve, and to a CSV report. The g and s properties must be set before a sweep. For the
 * Apollo type, set_apollo_handle must be called first. Cancellation works through cancel_flag,
 * which is set from the UI while Application.DoEvents runs between stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Apollo
{
    public class cosine_response
    {
        public globals_class g { get; set; }
        public stepper s { get; set; }

        TabPage tp;
        Button cancel_button;
        PictureBox main_pb;
        Label status_lbl;
        TextBox filename_tb;
        Chart cr_chart;

        string tech_type;
        string device_sn;
        string device_model_id;
        bool cancel_flag;
        RTG_Interface apollo_c;
        RTG_Interface ilt2500_c;
        core_class core_c;
        List<int> stepper_steps;
        /// <summary>
        /// Multiplies every rotation. At -1 it reverses the stepper's direction for both degree
        /// moves and (cast to int) step moves.
        /// </summary>
        double rotate_factor;

        public cosine_response(TabPage form_tab_page)
        {
            ilt2500_c = new RTG_Interface();
            core_c = new core_class();
            tp = form_tab_page;
            enumerate_controls();
            // The named controls are looked up once here. Later methods dereference them without
            // checks, so the tab page must already contain them.
            set_stepper_steps();
            cancel_flag = false;
            set_technology_type("Apollo");
            rotate_factor = -1;
        }

        public void test_stepper()
        {
            try{ 
                s.rotate_stepper_deg(45 * rotate_factor);
                s.rotate_stepper_deg(-45 * rotate_factor);
            }
            catch
            {
            }
        }

        public void set_apollo_handle(RTG_Interface rtg)
        {
            apollo_c = rtg;
        }

        public void set_cancel_flag(bool flag_value)
        {
            cancel_flag = flag_value;
        }

        private void set_process_apollo()
        {
            tech_type = "Apollo";
        }

        private void set_process_ILT()
        {
            tech_type = "ILT";
        }

        /// <summary>
        /// Builds 36 step counts: two identical passes of 18 moves. Each pass mixes 178 and 177 so
        /// that its 18 moves add up to exactly 3200 steps, an average of about 177.8 per move that
        /// no single integer count could give.
        /// </summary>
        private void set_stepper_steps()
        {
            stepper_steps = new List<int>();
            for (int i =0;i<2;i++)
            {
                stepper_steps.Add(178);
                stepper_steps.Add(178);
                stepper_steps.Add(178);
                stepper_steps.Add(177);
                stepper_steps.Add(178);
                stepper_steps.Add(178);
                stepper_steps.Add(178);
                stepper_steps.Add(177);
                stepper_steps.Add(178);
                stepper_steps.Add(178);
                stepper_steps.Add(178);
                stepper_steps.Add(177);
                stepper_steps.Add(178);
                stepper_steps.Add(178);
                stepper_steps.Add(178);
                stepper_steps.Add(177);
                stepper_steps.Add(178);
                stepper_steps.Add(178);
            }
        }

        /// <summary>
        /// Map non-standard winform controls into local class controls.
        /// </summary>
        /// <remarks>
        /// This class has centralized some wayward winform controls
        /// into local names.
        /// </remarks>
        private void enumerate_controls()
        {
            foreach (var bc in tp.Controls.OfType<Button>())
            {
                if (bc.Text == "Cancel")
                    cancel_button = bc;
            }

            // No name filter is applied, so if the page has several PictureBoxes, the last one
            // enumerated is kept.
            foreach (var pc in tp.Controls.OfType<PictureBox>())
            {
                main_pb = pc;
            }

            foreach (var bc in tp.Controls.OfType<Label>())
            {
                if (bc.Name == "cos_resp_status_label")
                {
                    status_lbl = bc;
                }
            }

            foreach (var bc in tp.Controls.OfType<Chart>())
            {
                if (bc.Name == "cos_resp_chart")
                {
                    cr_chart = bc;
                }
            }

            foreach (var bc in tp.Controls.OfType<TextBox>())
            {
                if (bc.Name == "cos_response_filename_tb")
                {
                    filename_tb = bc;
                }
            }

        }

        public void set_technology_type(string tech_type)
        {
            // Any other string leaves tech_type as it was.
            if (tech_type == "Apollo") { set_process_apollo(); }
            if (tech_type == "ILT") { set_process_ILT(); }
        }

        private void scan_for_ILT2500()
        {
            if (ilt2500_c != null)
            {
                // The port is closed before re-initializing, so each sweep starts a fresh scan on
                // the same handle.
                ilt2500_c.close_rtgom_port();
                if (ilt2500_c.initialize_interface((int)RTG_ENUM.RTG_BT) != 0)
                {
                    // On failed initialisation the handle is kept for the next sweep's scan, and
                    // this sweep stops before it moves.
                    cancel_flag = true;
                }
            }
        }

        private void initialize_meter()
        {
            if (tech_type == "Apollo")
            {
                //Do nothing because handle passed in
            }
            if (tech_type == "ILT")
            {
                scan_for_ILT2500();
            }
        }

        /// <summary>
        /// Returns amps as reported by the meter. For the Apollo, a reply that does not parse as a
        /// double is recorded as 0 rather than ending the sweep.
        /// </summary>
        private double get_current()
        {
            double retval = 0;
            string cur_return;

            if (tech_type == "Apollo")
            {
                cur_return = apollo_c.send_generic_rtgom_command("gc");
                try
                {
                    retval = Convert.ToDouble(cur_return);
                }
                catch
                {
                    retval = 0;
                }
            }
            if (tech_type == "ILT")
            {

                ilt2500_c.getcurrent(ref retval);
            }
            return retval;
        }

        public void rotate_adjust(string adjust_text)
        {
            // Only these six exact button texts move the stepper; any other text does nothing.
            if (adjust_text == "+90 Deg") { s.rotate_stepper_deg(90 * rotate_factor); }
            if (adjust_text == "-90 Deg") { s.rotate_stepper_deg(-90 * rotate_factor); }
            if (adjust_text == "+10 Deg") { s.rotate_stepper_deg(10 * rotate_factor); }
            if (adjust_text == "-10 Deg") { s.rotate_stepper_deg(-10 * rotate_factor); }
            if (adjust_text == "+1 Deg") { s.rotate_stepper_deg(1 * rotate_factor); }
            if (adjust_text == "-1 Deg") { s.rotate_stepper_deg(-1 * rotate_factor); }
        }

        public void collect_cosine_response(string serial_no, string model_id)
        {
            List<double> collected_vals = new List<double>();
            List<double> angle_vals = new List<double>();

            device_sn = serial_no;
            device_model_id = model_id;
            // Cleared before initialize_meter so that the check below only sees a failure raised
            // by this sweep's scan for the ILT2500.
            cancel_flag = false;
            status_lbl.Text = "Acquiring Cosine Response";
            Application.DoEvents();
            initialize_meter();
            if (cancel_flag == true)
            {
                status_lbl.Text = "Reference meter not found.";
                return;
            }
            // Moves to the -90 degree start position from wherever the stage currently rests.
            s.rotate_stepper_deg(-90 * rotate_factor);
            int stepper_index = 0;
            // Takes 18 readings at -90, -85, … -5 degrees. After each reading it advances one step
            // entry, so stepper_index is 18 when this loop ends.
            for (int i = -90;i<0;i+=5)
            {
                // Checked before each reading, so a cancel pressed during DoEvents stops the sweep
                // at the next stop without taking another reading.
                if(cancel_flag == true) 
                { 
                    break;
                }
                double reading = get_current();
                angle_vals.Add(i);
                collected_vals.Add(reading);
                s.rotate_stepper_steps(stepper_steps[stepper_index++] * (int)rotate_factor);
                update_chart(angle_vals, collected_vals);
                Application.DoEvents();
            }
            // Takes 19 readings at 0 through 90 degrees, 37 in all.
            for (int i=0;i<95;i+=5)
            {
                if (cancel_flag == true)
                {
                    break;
                }
                double reading = get_current();
                angle_vals.Add(i);
                collected_vals.Add(reading);
                // Only 18 moves remain for these 19 readings. After the reading at 85 degrees the
                // index reaches 36, so at 90 degrees no move is made and the stage stays at the
                // end of the arc.
                if (stepper_index < 36) { 
                    s.rotate_stepper_steps(stepper_steps[stepper_index++] * (int)rotate_factor);
                }
                update_chart(angle_vals,collected_vals);
                Application.DoEvents();
            }
            // A cancelled sweep returns here, before the file write and before the final rotation.
            if (cancel_flag == true)
            {
                status_lbl.Text = "Process cancelled.";
                return;
            }
            if(send_results_to_file(angle_vals, collected_vals) == 0)
            {
                status_lbl.Text = "Success.  CSV file output.";
            }
            else
            {
                status_lbl.Text = "Process failure.";
            }
            // After a one-second pause, rotates by the same -90 degrees used at the start of the
            // sweep.
            Thread.Sleep(1000);
            s.rotate_stepper_deg(-90 * rotate_factor);

        }

        /// <summary>
        /// Returns 0 on success and 2 if opening or writing the file throws.
        /// </summary>
        private int send_results_to_file(List<double> angle_vals, List<double> report_vals)
        {
            string file_name;
            StreamWriter wr;
            // The default name gets a date and time code, for example "CosResp 05-Mar-2024
            // 142233.csv" in the Reports folder.
            file_name = core_c.get_file_name(g, "Reports", "CosResp", "csv", true);
            if (filename_tb.Text.Length > 0)
            {
                // A typed name replaces the default and has no time code. Because the file is
                // opened for appending, a second sweep under the same name adds another header and
                // data block to the existing file.
                file_name = core_c.get_file_name(g, "Reports", filename_tb.Text, "csv", false);
            }
            // The chosen path is stored in the globals and read back for the writer.
            g.set_recording_file_name(file_name);
            try
            {
                wr = new StreamWriter(g.get_recording_file_name(), true);
                wr.WriteLine("Serial Number," + device_sn);
                wr.WriteLine("Model ID," + device_model_id);
                wr.WriteLine("Degrees,RelativeVal");
                for (int i = 0; i < report_vals.Count; i++)
                {
                    // Angles and raw currents are written unnormalized, each with up to seven
                    // significant digits.
                    wr.WriteLine(angle_vals[i].ToString("G7") + "," + report_vals[i].ToString("G7"));
                }
                wr.Close();
            }
            catch
            {
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds the whole chart on every reading: both series are recreated and the titles are
        /// reset. The chart's first ChartArea must already exist.
        /// </summary>
        private void update_chart(List<double> angle_vals, List<double> report_vals)
        {
            
            // The reference curve uses 10-degree points, while measurements come every 5 degrees.
            // The chart draws lines between the reference points.
            List<double> cos_angle_vals = new List<double>
                { -90.0,
                  -80.0,
                  -70.0,
                  -60.0,
                  -50.0,
                  -40.0,
                  -30.0,
                  -20.0,
                  -10.0,
                  0.0,
                  10.0,
                  20.0,
                  30.0,
                  40.0,
                  50.0,
                  60.0,
                  70.0,
                  80.0,
                  90.0
                };
            // Cosine of each reference angle, rounded to two decimals.
            List<double> cos_vals = new List<double>
                        { 0.00,
	                      0.17,
	                      0.34,
	                      0.50,
	                      0.64,
	                      0.77,
	                      0.87,
	                      0.94,
	                      0.98,
	                      1.00,
	                      0.98,
	                      0.94,
	                      0.87,
	                      0.77,
	                      0.64,
	                      0.50,
	                      0.34,
	                      0.17,
	                      0.00
                        };
            Series true_cosine = new Series("TrueCosine");
            true_cosine.ChartType = SeriesChartType.Line;
            true_cosine.Points.DataBindXY(cos_angle_vals, cos_vals);

            Series meas_cosine = new Series("MeasuredCosine");
            meas_cosine.ChartType = SeriesChartType.Line;

            List<double> report_vals_normalized = new List<double>();
            // Starting at 0 means only positive readings can become the maximum.
            double max_val = 0;
            for (int i=0;i<report_vals.Count;i++)
            {
                if(report_vals[i] > max_val)
                {
                    max_val = report_vals[i];
                }
            }
            // Each reading is divided by the largest one, so the peak plots at 1.0. For example,
            // readings 2e-9 and 1e-9 plot as 1.0 and 0.5. Negative readings stay negative after
            // the division.
            if (max_val > 0)
            {
                for (int i = 0; i < report_vals.Count; i++)
                {
                    report_vals_normalized.Add(report_vals[i]/max_val);
                }
            }
            else
            {
                // If no reading is above zero, every point plots at 0, which avoids dividing by
                // zero or by a negative maximum.
                for (int i = 0; i < report_vals.Count; i++)
                {
                    report_vals_normalized.Add(0);
                }
            }
            meas_cosine.Points.DataBindXY(angle_vals, report_vals_normalized);

            cr_chart.Series.Clear();
            cr_chart.Series.Add(true_cosine);
            cr_chart.Series.Add(meas_cosine);
            cr_chart.ResetAutoValues();
            cr_chart.Titles.Clear();
            cr_chart.Titles.Add("Cosine Response");
            cr_chart.ChartAreas[0].AxisX.Title = "Degrees";
            cr_chart.ChartAreas[0].AxisY.Title = "Relative Value";
            cr_chart.ChartAreas[0].AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            cr_chart.ChartAreas[0].AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
 
 
        }
        
    }
}
