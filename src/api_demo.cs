/*
 * Fills a command list, shows help text for the chosen command, sends the command through an
 * RTG_Interface and displays the reply, all on one tab page. The constructor finds the page's
 * controls by name, so update_api_selections and execute_command need those controls to be direct
 * children of the page. execute_command turns the two shortcut entries into their short forms and
 * picks a multi-line or single-line send by command name. It then rewrites the reply so that line
 * endings and spaces show as visible text.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Apollo
{
    public class api_demo
    {
        /// <summary>
        /// Only controls placed directly on this page are searched; controls inside nested
        /// containers are not found.
        /// </summary>
        private TabPage tp;
        private ComboBox api_cb;
        private TextBox api_desc;
        private TextBox api_send;
        private TextBox api_receive;
        /// <summary>
        /// Connection used by execute_command for every send; it is passed in and not created here.
        /// </summary>
        private RTG_Interface rtg;

        public api_demo(TabPage form_tab_page, RTG_Interface rtg_local)
        {
            tp = form_tab_page;
            rtg = rtg_local;
            // Runs after tp is assigned because the search reads it; a field stays null when no
            // control has the matching name.
            enumerate_controls();
        }
        private void enumerate_controls()
        {
            foreach (TextBox c in tp.Controls.OfType<TextBox>())
            {
                if (c.Name == "api_description_tb")
                {
                    api_desc = c;
                }
                if (c.Name == "api_send_detail_detail_tb")
                {
                    api_send = c;
                }
                if (c.Name == "api_receive_detail_detail_tb")
                {
                    api_receive = c;
                }
            }
            foreach (ComboBox c in tp.Controls.OfType<ComboBox>())
            {
                if (c.Name == "api_cb")
                {
                    api_cb = c;
                }
            }
        }
        #region actions
        /// <summary>
        /// The list is cleared first so repeated calls do not duplicate entries; the two "shortcut"
        /// entries are display text that execute_command converts to "gi" and "gd" before use.
        /// </summary>
        public void update_api_selections()
        {
            api_cb.Items.Clear();
            api_cb.Items.Add("gc");
            api_cb.Items.Add("getdata");
            api_cb.Items.Add("gd (shortcut for getdata)");
            api_cb.Items.Add("getinfo");
            api_cb.Items.Add("gi (shortcut for getinfo)");
            api_cb.Items.Add("getirr");
            api_cb.Items.Add("getserialno");
            api_cb.Items.Add("setdosetarget 1.0");
            api_cb.Items.Add("start");
            api_cb.Items.Add("stop");

            api_cb.Refresh();
        }

        /// <summary>
        /// Only the short forms of the shortcut entries match, so this must receive the converted
        /// command; an unmatched command leaves the previous description in place.
        /// </summary>
        private void update_description(string api_cmd)
        {
            if ((api_cmd == "getdata") || (api_cmd == "gd"))
            {
                api_desc.Text = "Obtains data relative to Apollo's dosimeter function." +
                    "\r\nIrradiance (Irr) is returned in units of W/cm2 multiplied by 1e12 (pW/cm2)." +
                    "\r\nDose is returned in units of J/cm2 multiplied by 1e12 (pJ/cm2)." +
                    "\r\nDose Time (Time) is returned in units of seconds." +
                    "\r\nSaturation status (Sat) is returned as 0 (no saturation detected) or 1 (saturation detected)." +
                    "\r\nNOTE: This data is the last sampled data from the dosimeter function and not live data if that function has ended.";
            }
            if ((api_cmd == "getinfo") || (api_cmd == "gi"))
            {
                api_desc.Text = "Obtains static identifying and configuration information relative to the Apollo device." +
                    "\r\nFW refers to the Apollo firmware version." +
                    "\r\nCalibration date (CalDate) information is in YYYY-MM-DD format." +
                    "\r\nDose Target is returned in units of J/cm2 multiplied by 1e12 (pJ/cm2)." +
                    "\r\nTotal Apollo dose ever (DoseAllTime) is returned in units of J/cm2 multiplied by 1e12 (pJ/cm2)." +
                    "\r\nOther values are for internal use only.";
            }

            if (api_cmd == "getirr")
            {
                api_desc.Text = "Obtains the most recent irradiance (fluence rate) reading in units of W/cm2 multiplied by 1e12 (pW/cm2).";
            }

            if (api_cmd == "getserialno")
            {
                api_desc.Text = "Obtains the unique serial number of the Apollo device.";
            }

            // Uses Contains rather than equality, so the entry with its "1.0" argument, or any
            // other argument, still matches.
            if (api_cmd.Contains("setdosetarget"))
            {
                api_desc.Text = "Sets the dose target for the dosimeter function.  Units are always Joules (J).";
            }
            if (api_cmd == "start")
            {
                api_desc.Text = "Starts the Dosimeter function on the device.  This will also start the LED sequence.\r\nThe API returns a 0 upon success";
            }
            if (api_cmd == "stop")
            {
                api_desc.Text = "Stops the Dosimeter function on the device.  This command may need to be resent one or more times if the unit is displaying 100% dose via the LED sequence.\r\nThe API returns the dose when stopped, in units of J/cm2 multiplie by 1e12 (pJ/cm2).";
            }
            if (api_cmd == "gc")
            {
                api_desc.Text = "Obtains the most recent detector amperage reading in units of pA.";
            }

        }


        public void execute_command()
        {
            string api_cmd = api_cb.Text;
            if (api_cmd == "")
            {
                MessageBox.Show("Please select an API");
                return;
            }

            // Any command containing "setdosetarget" asks for confirmation first; answering No
            // returns before anything is sent or displayed.
            if(api_cmd.Contains("setdosetarget"))
            {
                DialogResult result = MessageBox.Show("Exercising this API sample will change the dose target on this device.  Are you sure you want to proceed (it can be changed back from the Configure Target Dose tab)?",
                    "WARNING", System.Windows.Forms.MessageBoxButtons.YesNo);
                if (result == DialogResult.No)
                {
                    return;
                }
            }

            // Converts the display strings into the short commands that update_description matches
            // and that get sent, e.g. "gd (shortcut for getdata)" becomes "gd".
            if (api_cmd == "gi (shortcut for getinfo)")
            {
                api_cmd = "gi";
            }
            if (api_cmd == "gd (shortcut for getdata)")
            {
                api_cmd = "gd";
            }

            update_description(api_cmd);

            // Adds the two characters backslash and n after the command as a visible marker, not a
            // real line break.
            api_send.Text = api_cmd + "\\n";
            api_receive.Text = "Awaiting response...";
            // Lets the form repaint so "Awaiting response..." appears before the blocking send
            // below.
            Application.DoEvents();

            bool multi_line_response = false;
            string raw_rx_buffer = null;
            // These commands use the multi-line send, and multi_line_response later adds start and
            // end markers around the shown reply.
            if ((api_cmd == "getinfo") || (api_cmd == "gi") || (api_cmd == "getdata") || (api_cmd == "gd") || (api_cmd == "gv"))
            {
                multi_line_response = true;
                raw_rx_buffer = rtg.send_generic_rtgom_cmd_multiline_response(api_cmd);
                
            }
            else
            {
                raw_rx_buffer = rtg.send_generic_rtgom_command(api_cmd);
            }

            string formatted_rx_buffer = null;
            // An empty reply is shown as "Error" and skips the formatting.
            if(raw_rx_buffer.Length == 0)
            {
                api_receive.Text = "Error";
            }
            else
            {
                // format the rx buffer for display
                for (int i = 0; i < raw_rx_buffer.Length; i++)
                {
                    // Each carriage return becomes the visible text \r\n and each line feed the
                    // visible text \n, so no real line breaks reach the text box;
                    // formatted_rx_buffer starts null, which string concatenation treats as empty.
                    if (raw_rx_buffer[i] == '\r')
                    {
                        formatted_rx_buffer += "\\r\\n";
                    }
                    else if (raw_rx_buffer[i] == '\n')
                    {
                        formatted_rx_buffer += "\\n";
                    }
                    else
                    {
                        formatted_rx_buffer += raw_rx_buffer[i];
                    }
                }
                // Non-breaking spaces and hyphens stop the text box from wrapping the reply at
                // those characters.
                formatted_rx_buffer = formatted_rx_buffer.Replace(" ", "\u00A0");
                formatted_rx_buffer = formatted_rx_buffer.Replace("-", "‑");   // normal hyphens to non-break hyphens

                // multi-line response gets start header and end indicators
                if (multi_line_response)
                {
                    // The markers are literal text, e.g. a reply "A" is shown as
                    // **Start**\r\nA**End**\r\n.
                    formatted_rx_buffer = "**Start**\\r\\n" + formatted_rx_buffer + "**End**\\r\\n";
                }
                api_receive.Text = formatted_rx_buffer;
            }
            // Processes pending messages so the new reply text is painted at once.
            Application.DoEvents();
        }
        #endregion

    }
}
