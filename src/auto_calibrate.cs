/*
 * Reads an irradiance value from a meter opened on a second RTG_Interface and writes it into the
 * tab's calibration text box. It also offers helpers that read the device current with the "gc"
 * command and turn a stepper. The device handle is supplied later through set_apollo_handle and
 * the stepper through the s property; get_current and step_degrees use them without checks, so
 * both must be assigned first.
 */
using System;
using System.Windows.Forms;
using System.Linq;

namespace Apollo
{
    public class auto_calibrate
    {
        private TabPage tp;
        private RTG_Interface apollo_c;
        private RTG_Interface ilt2500_c;
        private core_class core_c;
        private TextBox irr_tb;
        private bool cancel_flag;
        
        /// <summary>
        /// Assigned by the caller; null until then.
        /// </summary>
        public stepper s { set; get; }
        

        // constructor
        public auto_calibrate(TabPage form_tab_page)
        {
            ilt2500_c = new RTG_Interface();
            core_c = new core_class();
            tp = form_tab_page;
            enumerate_controls();
            cancel_flag = false;
        }

        #region configuration
        private void enumerate_controls()
        {
            foreach (TextBox c in tp.Controls.OfType<TextBox>())
            {
                if(c.Name == "cal_factor_irr_tb")
                {
                    irr_tb = c;
                }
            }
        }
        public void set_apollo_handle(RTG_Interface rtg)
        {
            apollo_c = rtg;
        }

        private bool ILT2500_active()
        {
            // A port counts as open when the interface's network name contains "COM", such as
            // "COM3".
            return ilt2500_c.get_network_name().Contains("COM");
        }

        private void scan_for_ILT2500()
        {
            // A port left open is closed before reinitialising in the RTG_BT mode, so each scan
            // starts a new connection attempt.
            if (ilt2500_c.get_network_name().Contains("COM"))
            {
                ilt2500_c.close_rtgom_port();
            }
            ilt2500_c.initialize_interface((int)RTG_ENUM.RTG_BT);
        }
        private double get_irradiance()
        {
            double irr = 0;
            // If getlightlevel leaves irr unchanged, 0 is returned, and
            // set_irradiance_value_in_textbox rejects it as below 1e-12.
            ilt2500_c.getlightlevel(ref irr);
            return irr;
        }
        private double get_current()
        {
            double curr = 0;
            string amps = apollo_c.send_generic_rtgom_command("gc");
            // A reply that does not convert yields 0 instead of an exception.
            try
            {
                curr = Convert.ToDouble(amps);
            }
            catch
            {
                curr = 0;
            }
            return curr;
        }
        public void step_degrees(double deg)
        {
            s.rotate_stepper_deg(deg);
        }
        #endregion

        #region actions
        /// <summary>
        /// Returns 0 after writing the value, 1 when no port opens, and 2 when the reading is below
        /// 1e-12, which also catches zero and negative readings; the text box is written only on
        /// success.
        /// </summary>
        public double set_irradiance_value_in_textbox()
        {
            scan_for_ILT2500();
            if (!this.ILT2500_active())
            {
                MessageBox.Show("Error connecting to ILT meter");
                return 1;
            }
            double irr = get_irradiance();
            if (irr < 0.000000000001)
            {
                MessageBox.Show("Error with ILT meter irradiance");
                return 2;
            }
            // Keeps four significant digits, e.g. 1.23456E-05 is shown as 1.235E-05.
            irr_tb.Text = irr.ToString("g4");
            
            ilt2500_c.close_rtgom_port();

            return 0;
        }
        #endregion
    }
}
