/*
 * Runs a calibration and acceptance sequence for one unit. It reads a reference irradiance from
 * the meter in ilt2500_c, writes it into the unit through apollo_c, checks the unit's readings,
 * then records and reports the result. run drives the sequence. setup_test first loads per-product
 * limits into fields that the later test methods read. set_calibrated_irradiance must succeed
 * before calibrate_apollo and the tests, because all of them compare against cal_irradiance_val.
 * After homing, the moves and turns made between stages cancel out on a passing run.
 * process_cancel sets a flag that run checks between stages.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Apollo
{
    public class final_test
    {
        private TabPage tp;
        /// <summary>
        /// Reference meter link created here. scan_for_ILT2500 reopens it on each run, and
        /// set_calibrated_irradiance closes its port after a good reading.
        /// </summary>
        private RTG_Interface ilt2500_c;
        private core_class core_c;
        /// <summary>
        /// Set by process_cancel and cleared at the start of run. run polls it only between stages,
        /// so a stage already in progress finishes first.
        /// </summary>
        private bool cancel_flag;

        private TextBox main_tb;
        /// <summary>
        /// s, apollo_c and glb are never assigned in this class, so the caller must set them before
        /// calling run.
        /// </summary>
        public stepper s { get; set; }
        public RTG_Interface apollo_c { get; set; }
        public globals_class glb { get; set; }

        /// <summary>
        /// Filled by setup_test and by run's sub-steps. Values persist between runs, so a product
        /// or wavelength that setup_test does not match keeps the previous run's setting.
        /// </summary>
        private double cal_distance_cm;
        private double cal_irradiance_val;
        private double cal_factor_val;
        private double allowable_cosine_error;
        private double allowable_linear_error;
        private int cal_factor_number;
        private double source_distance_offset;
        private double vis_rej_max_irr;

        /// <summary>
        /// Multiplies every rotation angle. It is -1.0 by default, so -180.0 * rotate_factor turns
        /// +180 degrees.
        /// </summary>
        public double rotate_factor;

        //---------------------------------------------------------------------------
        public final_test(TabPage form_tab_page)
        {
            ilt2500_c = new RTG_Interface();
            core_c = new core_class();

            tp = form_tab_page;
            enumerate_controls();
            cancel_flag = false;


            // A fraction, not a percent: 0.15 lets a linear-response reading differ from its
            // predicted value by up to 15%.
            allowable_linear_error = 0.15;
            rotate_factor = -1.0;
        }
        //---------------------------------------------------------------------------
        private void enumerate_controls()
        {
            // Loop through individual groupboxen
            foreach (TextBox t in tp.Controls.OfType<TextBox>()) {
                // Only direct children of the tab page are searched. run writes to main_tb from
                // its first line, so this box must sit directly on the page.
                if (t.Name == "final_test_main_tb") { main_tb = t; }
            }
        }
        //---------------------------------------------------------------------------
        public void process_cancel()
        {
            cancel_flag = true;
        }
        //---------------------------------------------------------------------------
        public int run(string serial_num, double existing_cf, string model_id, string product_type, string source_wavelength,
            double distance_to_source, string app_version, double min_power,  bool cal_only)
        {
            main_tb.Text = "";
            main_tb.Refresh();
            // DoEvents repaints the cleared box and runs pending UI events. cancel_flag is reset
            // right after, so a cancel handled here is discarded.
            Application.DoEvents();
            cancel_flag = false;

            int error;
            // Relay power is switched off before any measurement. test_visible_rejection later
            // reopens the port and enables power.
            power_relay pr = new power_relay();
            pr.open_relay_port();
            pr.disable_power();
            pr.close_relay_port();

            // Return codes are 0 pass, 1 setup, 2 reference reading, 3 calibration, 4 cosine, 5
            // linear, 6 visible rejection, 7 report and 99 cancel. Each stage's own nonzero code
            // is collapsed into these.
            error = setup_test(product_type, source_wavelength, distance_to_source);
            if (error != 0) { return (1); }

            if (cancel_flag) { return (99); }
            // Home the robot -------------------------------------------
            s.linear_stepper_mm(-1200);
            // Drive to source ------------------------------------------
            s.linear_stepper_mm(117);
            if (cancel_flag) { return (99); }
            // Get calibrated irradiance ------------------------------
            error = set_calibrated_irradiance();
            if (error != 0) { return (2); }
            if (cancel_flag) { return (99); }
            // Turn Apollo to ILT ---------------------------------------
            s.rotate_stepper_deg(-180.0*rotate_factor);
            // Drive to apollo ------------------------------------------
            s.linear_stepper_mm(-117);
            if (cancel_flag) { return (99); }
            // Calibrate Apollo -----------------------------------------
            error = calibrate_apollo(existing_cf);
            // Turns back on either an error or a cal_only run. A cal_only run with no error then
            // skips every test and goes straight to recording.
            if ((error != 0) | (cal_only)) {
                s.rotate_stepper_deg(180.0*rotate_factor);
                if (error != 0) { return (3); }
            }
            if (cancel_flag) { return (99); }
            if (cal_only == false) {
                error = test_cosine_response();
                if (error != 0) {
                    s.rotate_stepper_deg(180.0 * rotate_factor);
                    return (4);
                }
                if (cancel_flag) { return (99); }
                error = test_linear_response(min_power);
                if (error != 0) {
                     s.rotate_stepper_deg(180.0 * rotate_factor);
                    return (5);
                }
                if (cancel_flag) { return (99); }
                // -314 plus -486 is -800, which undoes the four +200 mm steps of
                // test_linear_response. The turn comes between the two moves, so visible rejection
                // is tested at the -314 position with the unit turned back.
                s.linear_stepper_mm(-314);
                s.rotate_stepper_deg(180.0 * rotate_factor);
                error = test_visible_rejection(pr);
                if (error != 0) {
                    s.linear_stepper_mm(-486);
                    return (6);
                }
                if (cancel_flag) { return (99); }
                s.linear_stepper_mm(-486);
            }
            // Both logs are written before the report. A report failure therefore returns 7 with
            // the calibration already logged.
            core_c.record_cal_factor_change(glb, "Inventory", "apollo_cals", "csv", serial_num, cal_irradiance_val.ToString("G4"), cal_factor_val.ToString("G4"), source_wavelength);
            record_cal_factor_to_share(serial_num, cal_irradiance_val.ToString("G4"), cal_factor_val.ToString("G4"), source_wavelength);
            main_tb.AppendText("Calibration data recorded.\r\n");
            cal_report cr = new cal_report();
            error = cr.write_report(serial_num, model_id, cal_factor_val, source_wavelength, app_version, cal_irradiance_val);
            if (error != 0) {
                 main_tb.AppendText("Failure saving calibration record.\r\n");
                 return (7);
            } else
                main_tb.AppendText("Calibration report generated.\r\n");


            main_tb.AppendText("Process complete with status of PASS.\r\n");
            return (0);
        }
        //---------------------------------------------------------------------------
        int setup_test(string product_type, string source_wavelength, double distance_to_source)
        {
            // Any other wavelength leaves cal_factor_number at its previous value (0 on the first
            // run), and set_calibrated_irradiance sends that value to the meter.
            if (source_wavelength == "254nm") { cal_factor_number = 4; }
            if (source_wavelength == "222nm") { cal_factor_number = 3; }

            cal_distance_cm = distance_to_source;

            // A negative limit is the flag that test_cosine_response reads to skip the test.
            // Products not named here, and the two set back to -1.0 on the last line, skip it.
            allowable_cosine_error = -1.0;
                if (product_type == "Robot I Standard") { allowable_cosine_error = 0.25; }
                if ((product_type == "Robot II Standard") || (product_type == "Far Standard")) { allowable_cosine_error = 0.15; }
                if ((product_type == "254 Low Energy 1") || (product_type == "Sliver 254")) { allowable_cosine_error = -1.0; }

            // Added to cal_distance_cm in test_linear_response to form the effective source
            // distance. Unmatched products keep the prior value.
            if (product_type == "Robot I Standard") { source_distance_offset = 4.0; }
            if (product_type == "Robot II Standard") { source_distance_offset = 4.0; }
            if (product_type == "Sliver 254") { source_distance_offset = 7.0; }
            if (product_type == "Far Standard") { source_distance_offset = 13.0; }
            if (product_type == "254 Low Energy 1") { source_distance_offset = 13.0; }

            // Stays 0.0 for products not listed, so any positive reading in test_visible_rejection
            // fails for them.
            vis_rej_max_irr = 0.0;
            if (product_type == "Robot II Standard") { vis_rej_max_irr = 15.0e-6; }
            if (product_type == "254 Low Energy 1") { vis_rej_max_irr = 100.0e-9; }

            return (0);
        }
        //---------------------------------------------------------------------------
        public void record_cal_factor_to_share(string sn, string cal_irr, string cal_factor, string cal_source)
        {
            try {
                string share_path = @"H:\My Drive\CalCerts";

                if (!System.IO.Directory.Exists(share_path)) {
                    System.IO.Directory.CreateDirectory(share_path);
                }
                string fname = System.IO.Path.Combine(share_path, "apollo_cals.csv");
                // True when the file is new, so that the header is written exactly once.
                bool write_header = false;

                if (!System.IO.File.Exists(fname)) {
                    write_header = true;
                }
                // Appends to the file. The writer is closed even when a write throws, and the
                // empty catch hides that case.
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fname, true)) {
                    if (write_header) { sw.WriteLine("Date,SerialNumber,CalFactorValue,CalIrradiance,CalSource"); }

                    // Row fields follow the header order, so cal_factor is written before cal_irr
                    // even though the parameters arrive the other way round.
                    string send_text = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff") + "," + sn + "," + cal_factor + "," + cal_irr + "," + cal_source;
                    sw.WriteLine(send_text);
                    sw.Close();
                }
            }
            catch { }
        }
        //---------------------------------------------------------------------------
        bool ILT2500_active()
        {
            // The link counts as active when its network name contains "COM".
            if (ilt2500_c.get_network_name().Contains("COM")) {
                return (true);
            }
            return (false);
        }
        //--------------------------------------------------------------------------
        void scan_for_ILT2500()
        {
            // An open port is closed before the interface is initialized again with RTG_BT.
            if (ilt2500_c.get_network_name().Contains("COM")) { ilt2500_c.close_rtgom_port(); }
            ilt2500_c.initialize_interface((int)RTG_ENUM.RTG_BT);
        }
        //---------------------------------------------------------------------------
        private double get_irradiance()
        {
            double val = 0.0;
            ilt2500_c.getlightlevel(ref val);
            return (val);
        }
            //---------------------------------------------------------------------------
        private double get_current()
        {
            double val = 0.0;

            // Reply to the "gc" command. Text that does not parse becomes 0.0 instead of throwing.
            string rs = apollo_c.send_generic_rtgom_command("gc");
            try { val = System.Convert.ToDouble(rs); }
            catch { val = 0.0; }
            return (val);
        }
        //---------------------------------------------------------------------------
        //-------------------------------------------------------------------------------
        int set_calibrated_irradiance()
        {
            scan_for_ILT2500();
            if (this.ILT2500_active() == false) {
                main_tb.AppendText("Error connecting to ILT meter. Terminating process.\r\n");
                return (1);
            }
            main_tb.AppendText("ILT2500 activated.\r\n");
            
            // Success is exactly "0" followed by a carriage return. Any other reply, including "0"
            // without the trailing \r, is treated as failure.
            if (ilt2500_c.usecalfactortemp(cal_factor_number) != "0\r") {
                main_tb.AppendText("Error selecting calibration factor. Terminating process.\r\n");
                return (2);
            }
            main_tb.AppendText("ILT2500 calibration factor selected.\r\n");

            cal_irradiance_val = get_irradiance();

            // Readings below 1e-12 end the step: a negative value counts as a meter error (3), and
            // zero or a tiny positive value counts as no light (4). This floor also keeps the
            // later divisions by cal_irradiance_val finite.
            if (cal_irradiance_val < 1.0e-12) {
                if (cal_irradiance_val < 0.0) {
                    main_tb.AppendText("Error obtaining ILT meter irradiance. Terminating process.\r\n");
                    return (3);
                }
                else {
                    main_tb.AppendText("ILT meter detects zero light level. Terminating process.\r\n");
                    return (4);
                }
            }
            
            ilt2500_c.close_rtgom_port();
            main_tb.AppendText("Calibrated irradiance detected.  Irradiance = " + cal_irradiance_val.ToString("G4")+"\r\n");
            return (0);
        }
        //--------------------------------------------------------------------------
        int calibrate_apollo(double existing_cf)
        {
            DateTime t = DateTime.Now;

            main_tb.AppendText("Existing cal factor = " + existing_cf.ToString("G3") + "\r\n");
            // The command is setcalfactorirr, then the irradiance to four significant digits, then
            // year, month and day without zero padding, all separated by spaces.
            string command = "setcalfactorirr " + cal_irradiance_val.ToString("G4") + " " +
                t.Year.ToString()+ " " + t.Month.ToString() + " " + t.Day.ToString();

            // Success needs the reply "0\r". verified_calibration then reads the unit back and
            // returns 2 if the reading is off by 2.5% or more.
            if (apollo_c.send_generic_rtgom_command(command) == "0\r") {
                main_tb.AppendText("Cal factor set successfully\r\n");
                if (verified_calibration() == false)
                    { return (2); }
            }
            else {
                main_tb.AppendText("Error setting cal factor. Terminating process.\r\n");
                return (1);
            }
            // The factor is read back from the unit rather than computed here.
            cal_factor_val = core_c.get_apollo_cal_factor_val(apollo_c);
            main_tb.AppendText("Calibration value assigned and re-test passed.\r\n");
            main_tb.AppendText("Cal Factor = " + cal_factor_val.ToString("G4") + "\r\n");
            if (existing_cf > 0.0) { 
                // Change as a percent of the old factor: an existing 2.0 and a new 2.1 give |2.0 -
                // 2.1| / 2.0 * 100 = 5.0%. A zero or negative existing factor skips this, so
                // nothing divides by it.
                double ch = Math.Abs(existing_cf - cal_factor_val) / existing_cf * 100.0;
                main_tb.AppendText("Cal Factor change = " + ch.ToString("N1") + "% \r\n");
            }
            else {
                main_tb.AppendText("Cal Factor change cannot be calculated.\r\n");
            }
            return (0);
        }
        //--------------------------------------------------------------------------
        double get_apollo_irr()
        {
            // The reply is divided by 1e12, so a reply of 5000 gives 5e-9. A reply that does not
            // parse throws out of this method. verified_calibration handles that;
            // test_visible_rejection switches power off and rethrows.
            return (System.Convert.ToDouble(apollo_c.send_generic_rtgom_command("getirr")) / 1.0e12);
        }
        //--------------------------------------------------------------------------
        bool verified_calibration()
        {
            try {
                double r_irr = get_apollo_irr();
                // Percent error against the reference: a reference of 1.0e-3 and a reading of
                // 1.02e-3 give 2.0%, which passes. Anything at 2.5% or more fails.
                double dev = Math.Abs(r_irr - cal_irradiance_val) / cal_irradiance_val*100.0;               
                string send_text = "Apollo irradiance = " + r_irr.ToString("G4"); 
                send_text += " (" + dev.ToString("F1") + "% error).\r\n";
                main_tb.AppendText(send_text);

                if (dev >= 2.5) {
                    main_tb.AppendText("Calibration failed. Process terminated.\r\n");
                    return (false);
                }
            }
            catch {
                main_tb.AppendText("Error validating calibration. Process Terminated.\r\n");
                return (false);
            }
            return (true);
        }
        //--------------------------------------------------------------------------
        int test_cosine_response()
        {
            // A negative limit from setup_test means skip, and a skipped test counts as a pass.
            if (allowable_cosine_error < 0.0) {
                main_tb.AppendText("Cosine Response not tested for this model.\r\n");
                return (0);
            }
            // Turns -50, then +100, then -50 on both exits, so the unit ends where it started.
            // Readings are taken at the two 50-degree positions.
            s.rotate_stepper_deg(-50.0 * rotate_factor); 
            double right_face_irr = get_apollo_irr();
            // Both positions are compared with the same expected value: the reference scaled by
            // 0.6428.
            double expected_irr = cal_irradiance_val * 0.6428;
            double right_face_error = Math.Abs(right_face_irr - expected_irr) / expected_irr;

            s.rotate_stepper_deg(100.0 * rotate_factor);
            double left_face_error = Math.Abs(get_apollo_irr() - expected_irr) / expected_irr;

            // Mean fractional error is checked against the limit. Errors of 0.10 and 0.20 average
            // 0.15, which passes a 0.25 limit and also a 0.15 limit, because only a strictly
            // greater value fails.
            if (((right_face_error + left_face_error) / 2.0) > allowable_cosine_error) {
                main_tb.AppendText("Cosine Response Failure. Process Terminated.\r\n");
                s.rotate_stepper_deg(-50.0 * rotate_factor);
                return (2);
            }
            main_tb.AppendText("Cosine response test passed.\r\n");
            s.rotate_stepper_deg(-50.0 * rotate_factor);
            return (0);
        }
        //--------------------------------------------------------------------------
        int test_linear_response(double min_power)
        {
            // Four outward steps of 200 mm. lin_dist grows by 20 per step (20, 40, 60, 80), so one
            // step counts as 20 centimetres.
            for (int i = 0; i < 4; i++) {
                s.linear_stepper_mm(200.0);
                double irr = get_apollo_irr();
                double lin_dist = (i + 1) * 20.0;
                double eff_dist = (cal_distance_cm + source_distance_offset);
                // Inverse-square prediction. With cal_distance_cm 30 and offset 4, eff_dist is 34,
                // and the first step predicts (34 / 54)^2 ≈ 0.396 of the reference irradiance.
                double factor = Math.Pow(eff_dist / (eff_dist + lin_dist), 2.0);
                double predicted_irr = cal_irradiance_val * factor;

                // Points predicted below twice min_power are not checked, so a weak source can
                // pass with fewer than four comparisons.
                if (predicted_irr >= min_power * 2.0) {
                    double dev = Math.Abs(irr - predicted_irr) / predicted_irr;
                    main_tb.AppendText("Inv Sq = " +  predicted_irr.ToString("G4") + ", Measured = " +  irr.ToString("G4") + "\r\n");
               
                    if (dev > allowable_linear_error) {
                        main_tb.AppendText("Linear Response Failure. Process Terminated.\r\n");
                        // On failure the unit is driven back by the steps taken so far. On success
                        // it stays 800 mm out, and run undoes that.
                        s.linear_stepper_mm((i+1) * -200.0);
                        return (1);
                    }
                }
            }
            main_tb.AppendText("Linear response test passed.\r\n");
            return (0);
        }
        //--------------------------------------------------------------------------
        int test_visible_rejection(power_relay pr)
        {
            pr.open_relay_port(); // Already closed
            pr.enable_power(); // Already false
            // Three readings, each taken after a 2 s wait, must all be at or below
            // vis_rej_max_irr.
            for (int i = 0; i < 3; i++) {
                System.Threading.Thread.Sleep(2000);
                double irr;
                // A reply that does not parse throws; the visible source is switched off first.
                try { irr = get_apollo_irr(); }
                catch { pr.disable_power(); pr.close_relay_port(); throw; }
                // The failure and success paths both switch power off and close the port before
                // returning.
                if (irr > vis_rej_max_irr) {
                    main_tb.AppendText("Vis Irr (" + irr.ToString("G4") + " W/cm2) > Max Allowed (" + vis_rej_max_irr.ToString("G4") + " W/cm2)\r\n");
                    main_tb.AppendText("Visible rejection test failed. Process terminated.\r\n");
                    pr.disable_power();
                    pr.close_relay_port();
                    return (2);
                }
                main_tb.AppendText("Visible rejection test #"+(i+1).ToString()+" passed @ " + irr.ToString("G4") + ".\r\n");
            }
            main_tb.AppendText("Visibile rejection test passed.\r\n");
            pr.disable_power();
            pr.close_relay_port();
            return (0);
        }
    }
}
