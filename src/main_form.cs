using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Apollo
{
    /// <summary>
    /// The station's window: the transport choice and Connect on top, one tab per job below.
    /// Every class that takes the sensor's RTG_Interface gets the same one, rtg.
    /// </summary>
    class main_form : Form
    {
        // Transport values of the transport_cb entries, in their order
        private static readonly int[] transport_values = { (int)RTG_ENUM.RTG_USB, (int)RTG_ENUM.RTG_WIFI,
                                                           (int)RTG_ENUM.RTG_BT, (int)RTG_ENUM.RTG_USB_LEGACY };
        internal globals_class g;
        private config cfg;
        private core_class core_c;
        private RTG_Interface rtg;
        private stepper stp;

        private ComboBox transport_cb;
        private Label info_label;
        private TabControl main_tabs;

        private string serial_number;
        private string fw_version;
        private string model_id;

        //------------------------------------------------------------------------
        public main_form()
        {
            g = new globals_class();
            g.set_defaults();
            cfg = new config();
            cfg.g = g;
            cfg.read_software_configuration();
            core_c = new core_class();
            rtg = new RTG_Interface();

            Text = "Apollo Test Station";
            ClientSize = new Size(760, 520);

            add(this, new Label { Text = "Transport", Location = new Point(8, 12), AutoSize = true });
            transport_cb = add(this, new ComboBox { Name = "transport_cb", Location = new Point(75, 8), Width = 110, DropDownStyle = ComboBoxStyle.DropDownList });
            transport_cb.Items.AddRange(new object[] { "USB", "WiFi", "BT", "USB Legacy" });
            transport_cb.SelectedIndex = 0;
            add(this, new Button { Name = "connect_button", Text = "Connect", Location = new Point(195, 7) }).Click += connect_click;
            info_label = add(this, new Label { Name = "info_label", Text = "Not connected", Location = new Point(280, 12), Size = new Size(472, 20) });
            main_tabs = add(this, new TabControl { Name = "main_tabs", Location = new Point(8, 40), Size = new Size(744, 472),
                                                   Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right });
        }
        //------------------------------------------------------------------------
        private static T add<T>(Control parent, T c) where T : Control
        {
            parent.Controls.Add(c);
            return (c);
        }
        //------------------------------------------------------------------------
        private void connect_click(object sender, EventArgs e)
        {
            int transport = transport_values[transport_cb.SelectedIndex];
            int code;

            g.set_transport_type(transport);
            info_label.Text = "Connecting...";
            Application.DoEvents();
            rtg.close_rtgom_port();
            if (transport == (int)RTG_ENUM.RTG_WIFI)
            {
                List<string> ip_addresses = new List<string>();
                List<string> udp_ports = new List<string>();
                if ((core_c.read_network_address_file(g, ref ip_addresses, ref udp_ports) != 0) || (ip_addresses.Count == 0))
                {
                    info_label.Text = "No wireless device list";
                    return;
                }
                code = rtg.initialize_interface(transport, ip_addresses[0], udp_ports[0], g.get_udp_retries());
            }
            else
            {
                code = rtg.initialize_interface(transport);
            }
            if (code != 0)
            {
                info_label.Text = "Connect failed, code " + code;
                return;
            }

            string cal_date = null, update_secs = null, rf = null, dose_target = null, cal_factor = null,
                   dose_all_time = null, dose_timeout_secs = null;
            core_c.get_apollo_info(rtg, ref fw_version, ref model_id, ref cal_date, ref update_secs, ref rf,
                                   ref dose_target, ref cal_factor, ref dose_all_time, ref dose_timeout_secs);
            serial_number = rtg.send_generic_rtgom_command("getserialno").Trim();
            double cal_factor_val;
            double.TryParse(cal_factor, out cal_factor_val);
            info_label.Text = "SN " + serial_number + ", FW " + fw_version + ", Model " + model_id + ", Cal " + cal_date +
                              ", CF " + (cal_factor_val / 1.0e12).ToString("G4");

            if ((stp == null) || (stp.stepper_active() == false))
            {
                stp = new stepper();
            }
            if (stp.stepper_active() == false)
            {
                info_label.Text += " (motion controller not found)";
            }
        }
    }
}
