/*
 * Builds the test station window in code: a transport picker and Connect button above a tab
 * control with one tab per job. Each tab's controls are created first, and then the tab is handed
 * to the class that runs that job. Connecting fills serial_number, fw_version and model_id from
 * the sensor and hands one stepper to the calibration, cosine and final-test classes, so jobs that
 * pass these values rely on Connect having succeeded first. The live readings tab polls rtg once a
 * second through a Windows Forms timer. Settings travel through the shared globals_class g:
 * show_settings and keep_settings copy between g and the text boxes, and cfg, which holds the same
 * g, loads and stores it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Apollo
{
    /// <summary>
    /// The station's window: the transport choice and Connect on top, one tab per job below.
    /// Every class that takes the sensor's RTG_Interface gets the same one, rtg.
    /// </summary>
    class main_form : Form
    {
        // Transport values of the transport_cb entries, in their order
        private static readonly int[] transport_values = { (int)RTG_ENUM.RTG_USB, (int)RTG_ENUM.RTG_WIFI };
        /// <summary>
        /// One globals_class instance handed by reference to cfg, cos, ft and srs, so all of them
        /// work on the same object.
        /// </summary>
        internal globals_class g;
        private config cfg;
        private core_class core_c;
        /// <summary>
        /// The one sensor interface, created once in the constructor and reused across connects,
        /// which close and reinitialise it rather than replace it.
        /// </summary>
        private RTG_Interface rtg;
        /// <summary>
        /// Kept across connects; replaced only when it is missing or no longer active.
        /// </summary>
        private stepper stp;
        /// <summary>
        /// Set true only by a successful connect and never set back to false in this class;
        /// gc_start_click is its only reader.
        /// </summary>
        private bool connected;

        private ComboBox transport_cb;
        private Label info_label;
        private TabControl main_tabs;

        /// <summary>
        /// Filled by connect_click and null until then; the job handlers pass them on as they are.
        /// </summary>
        private string serial_number;
        private string fw_version;
        private string model_id;

        private api_demo api;
        private gc_updates gc;
        private Timer gc_timer;
        /// <summary>
        /// Highest current in amperes seen by gc_timer_tick since the last Clear; it starts at 0,
        /// so a negative reading never becomes the highest.
        /// </summary>
        private double max_current;

        /// <summary>
        /// Kept as a field because the Load handler hands this page to each new baselines object.
        /// </summary>
        private TabPage baselines_tab;
        private TextBox bl_device_id_tb;
        private RadioButton bl_line_rb;

        private TextBox irr_threshold_low_tb;
        private TextBox power_off_timer_tb;
        private TextBox threshold_pause_tb;
        private TextBox dev_ids_tb;
        private Label settings_status_label;

        private auto_calibrate cal;
        private NumericUpDown cal_degrees_ud;

        private cosine_response cos;

        private final_test ft;
        private ComboBox ft_product_cb;
        private ComboBox ft_wavelength_cb;
        private NumericUpDown ft_distance_ud;
        private CheckBox ft_cal_only_cb;
        private Label ft_result_label;

        private srs_cs580 srs;
        private DataGridView srs_grid;
        private CheckBox srs_quick_cb;
        private CheckBox srs_uncertainty_cb;
        private Label srs_result_label;

        //------------------------------------------------------------------------
        public main_form()
        {
            // g gets its defaults and is shared with cfg before the configuration is read, so cfg
            // works on the same globals object that show_settings later displays.
            g = new globals_class();
            g.set_defaults();
            cfg = new config();
            cfg.g = g;
            cfg.read_software_configuration();
            // core_c and rtg must exist before the build_ methods run, since those pass rtg to the
            // job classes and use core_c to style charts.
            core_c = new core_class();
            rtg = new RTG_Interface();

            Text = "Apollo Test Station";
            ClientSize = new Size(760, 520);

            add_label(this, "Transport", 8, 12);
            transport_cb = add(this, new ComboBox { Name = "transport_cb", Location = new Point(75, 8), Width = 110, DropDownStyle = ComboBoxStyle.DropDownList });
            transport_cb.Items.AddRange(new object[] { "USB", "WiFi" });
            transport_cb.SelectedIndex = 0;
            add_button(this, "connect_button", "Connect", 195, 7, connect_click);
            info_label = add(this, new Label { Name = "info_label", Text = "Not connected", Location = new Point(280, 12), Size = new Size(472, 20) });
            // main_tabs must exist before the build_ calls because add_tab adds every page to it;
            // the tabs appear in the order of these calls.
            main_tabs = add(this, new TabControl { Name = "main_tabs", Location = new Point(8, 40), Size = new Size(744, 472),
                                                   Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right });
            build_api_tab();
            build_gc_tab();
            build_baselines_tab();
            build_settings_tab();
            build_calibration_tab();
            build_cosine_tab();
            build_final_test_tab();
            build_electrical_tab();
        }
        //------------------------------------------------------------------------
        private static T add<T>(Control parent, T c) where T : Control
        {
            parent.Controls.Add(c);
            return (c);
        }
        //------------------------------------------------------------------------
        private static void add_button(Control parent, string name, string text, int x, int y, EventHandler click)
        {
            // AutoSize fits the button to its text, and click is attached to the same button that
            // was just added.
            add(parent, new Button { Name = name, Text = text, Location = new Point(x, y), AutoSize = true }).Click += click;
        }
        //------------------------------------------------------------------------
        private static void add_label(Control parent, string text, int x, int y)
        {
            add(parent, new Label { Text = text, Location = new Point(x, y), AutoSize = true });
        }
        //------------------------------------------------------------------------
        private TabPage add_tab(string name, string text)
        {
            // Every page gets the same fixed size and is added to main_tabs before its controls
            // are built.
            TabPage tab = new TabPage(text) { Name = name, Size = new Size(736, 446) };
            main_tabs.TabPages.Add(tab);
            return (tab);
        }
        //------------------------------------------------------------------------
        private void add_chart(TabPage tab, string name, string title, int x, int y, int width, int height)
        {
            // core_c styles the new chart first, with null as its third argument; after that the
            // chart is named and placed.
            Chart chart = new Chart();
            core_c.configure_generic_chart(chart, title, null);
            chart.Name = name;
            chart.Location = new Point(x, y);
            chart.Size = new Size(width, height);
            // Both right-click items go straight to core_c's handlers, so copying and saving a
            // chart need no code in this class.
            chart.ContextMenu = new ContextMenu();
            chart.ContextMenu.MenuItems.Add("Copy to Clipboard", core_c.save_chart_to_clipboard);
            chart.ContextMenu.MenuItems.Add("Save to CSV", core_c.save_chart_to_CSV);
            tab.Controls.Add(chart);
        }
        //------------------------------------------------------------------------
        private void build_api_tab()
        {
            TabPage tab = add_tab("api_tab", "API Demo");
            add_label(tab, "API command", 8, 12);
            add(tab, new ComboBox { Name = "api_cb", Location = new Point(100, 8), Width = 300 });
            // The lambda reads the api field when clicked, after it has been assigned at the end
            // of this method.
            add_button(tab, "api_send_button", "Send", 410, 7, (s, e) => api.execute_command());
            add_label(tab, "Description", 8, 42);
            add(tab, new TextBox { Name = "api_description_tb", Location = new Point(8, 60), Size = new Size(716, 90),
                                   Multiline = true, ReadOnly = true });
            add_label(tab, "Sent", 8, 160);
            add(tab, new TextBox { Name = "api_send_detail_detail_tb", Location = new Point(8, 178), Width = 716, ReadOnly = true });
            add_label(tab, "Received", 8, 210);
            add(tab, new TextBox { Name = "api_receive_detail_detail_tb", Location = new Point(8, 228), Size = new Size(716, 205),
                                   Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical });
            // api_demo gets the tab once its controls exist, and rtg before any connect; the
            // command list is filled here, at build time.
            api = new api_demo(tab, rtg);
            api.update_api_selections();
        }
        //------------------------------------------------------------------------
        private void build_gc_tab()
        {
            TabPage tab = add_tab("gc_tab", "Live Readings");
            // One 14-point font in the form's family, shared by the two headline labels and their
            // values.
            Font big = new Font(Font.FontFamily, 14);
            add(tab, new Label { Name = "gc_irradiance_label", Text = "Irradiance", Font = big, Location = new Point(8, 8), AutoSize = true });
            add(tab, new TextBox { Name = "gc_irradiance_tb", Location = new Point(130, 8), Width = 120, Font = big, ReadOnly = true });
            add(tab, new Label { Name = "gc_irradiance_units_label", Text = "W/cm2", Location = new Point(258, 14), AutoSize = true });
            add(tab, new Label { Name = "gc_dose_label", Text = "Dose", Font = big, Location = new Point(8, 48), AutoSize = true });
            add(tab, new TextBox { Name = "gc_dose_tb", Location = new Point(130, 48), Width = 120, Font = big, ReadOnly = true });
            add(tab, new Label { Name = "gc_dose_units_label", Text = "J/cm2", Location = new Point(258, 54), AutoSize = true });
            add(tab, new TextBox { Name = "gc_current_tb", Location = new Point(8, 100), Width = 120, ReadOnly = true });
            add(tab, new Label { Name = "gc_current_units_label", Text = "A current", Location = new Point(134, 104), AutoSize = true });
            add(tab, new TextBox { Name = "gc_max_current_tb", Location = new Point(8, 134), Width = 120, ReadOnly = true });
            add(tab, new Label { Name = "gc_max_current_units_label", Text = "A highest since Clear", Location = new Point(134, 138), AutoSize = true });

            // Each inner group box holds its own radio buttons, so the units choice and the graph
            // choice are exclusive only within their own group.
            GroupBox display = add(tab, new GroupBox { Text = "Display", Location = new Point(340, 2), Size = new Size(380, 86) });
            GroupBox units = add(display, new GroupBox { Text = "Units", Location = new Point(6, 14), Size = new Size(120, 68) });
            add(units, new RadioButton { Name = "gc_units_watts_rb", Text = "W", Location = new Point(6, 14), AutoSize = true, Checked = true });
            add(units, new RadioButton { Name = "gc_units_mwatts_rb", Text = "mW", Location = new Point(6, 31), AutoSize = true });
            add(units, new RadioButton { Name = "gc_units_uwatts_rb", Text = "uW", Location = new Point(6, 48), AutoSize = true });
            GroupBox graph = add(display, new GroupBox { Text = "Graph", Location = new Point(132, 14), Size = new Size(115, 68) });
            add(graph, new RadioButton { Name = "gc_graph_irradiance_rb", Text = "Irradiance", Location = new Point(6, 14), AutoSize = true, Checked = true });
            add(graph, new RadioButton { Name = "gc_graph_dose_rb", Text = "Dose", Location = new Point(6, 31), AutoSize = true });
            GroupBox show = add(display, new GroupBox { Text = "Show", Location = new Point(253, 14), Size = new Size(120, 68) });
            add(show, new CheckBox { Name = "gc_display_irradiance_cb", Text = "Irradiance", Location = new Point(6, 14), AutoSize = true, Checked = true });
            add(show, new CheckBox { Name = "gc_display_dose_cb", Text = "Dose", Location = new Point(6, 31), AutoSize = true, Checked = true });

            add_button(tab, "gc_start_button", "Start", 8, 336, gc_start_click);
            // Stop only halts the timer; the readings and max_current stay until Clear.
            add_button(tab, "gc_stop_button", "Stop", 90, 336, (s, e) => gc_timer.Stop());
            // Clear resets both the highest current kept here and the graph data kept by gc.
            add_button(tab, "gc_clear_button", "Clear", 172, 336, (s, e) => { max_current = 0; gc.clear_graph_data(); });
            CheckBox show_current = add(tab, new CheckBox { Name = "gc_show_current_cb", Text = "Show current", Location = new Point(260, 340),
                                                             AutoSize = true, Checked = true });
            // Checked gives mode 0 and unchecked gives mode 1. Checked is set before the handler
            // is attached, so building the tab makes no call into gc, which doesn't exist yet.
            show_current.CheckedChanged += (s, e) => gc.set_mode(show_current.Checked ? 0 : 1);
            add_chart(tab, "gc_chart", "Irradiance", 8, 174, 692, 153);

            // gc_updates gets the tab after its chart and boxes have been added. Its start time is
            // when the tab is built, not when Start is pressed.
            gc = new gc_updates(tab);
            gc.set_start_time(DateTime.Now);
            // A Windows Forms timer, so each tick runs on the UI thread and the window waits while
            // the sensor is read. It is created stopped.
            gc_timer = new Timer { Interval = 1000 };
            gc_timer.Tick += gc_timer_tick;
        }
        //------------------------------------------------------------------------
        private void gc_start_click(object sender, EventArgs e)
        {
            // Without a successful connect the timer is never started, so no tick calls rtg before
            // initialize_interface has first succeeded.
            if (connected == false)
            {
                info_label.Text = "Not connected";
                return;
            }
            // Starting a timer that is already running has no further effect, so repeated clicks
            // don't add extra ticks.
            gc_timer.Start();
        }
        //------------------------------------------------------------------------
        private void gc_timer_tick(object sender, EventArgs e)
        {
            double current_pa = 0;
            // A non-zero code from getcurrent drops the whole tick, so gc gets no update for that
            // second.
            if (rtg.getcurrent(ref current_pa) != 0)
            {
                return;
            }
            double irr_pw = 0, dose_pj = 0;
            // The gd reply is split on both CR and LF, which leaves empty pieces between them.
            // Those pieces split into one field and are skipped. Only lines of the form Irr=value
            // and Dose=value are used, and a line that is missing leaves its value at 0.
            foreach (string line in rtg.send_generic_rtgom_cmd_multiline_response("gd").Split('\r', '\n'))
            {
                string[] field = line.Split('=');
                if ((field.Length == 2) && (field[0] == "Irr")) { irr_pw = Convert.ToDouble(field[1]); }
                if ((field.Length == 2) && (field[0] == "Dose")) { dose_pj = Convert.ToDouble(field[1]); }
            }
            // All three raw readings are divided by 1e12; for example, a current of 2500000
            // becomes 2.5e-6 A. The irradiance and dose are scaled the same way into the W/cm2 and
            // J/cm2 shown on the tab.
            double current = current_pa / 1.0e12;
            // The comparison is made after scaling, so max_current is in amperes, like current.
            max_current = Math.Max(max_current, current);
            gc.process_gc_update(current, max_current, irr_pw / 1.0e12, dose_pj / 1.0e12);
        }
        //------------------------------------------------------------------------
        private void build_baselines_tab()
        {
            // Exactly 8 fixed controls: baselines keeps the first 8 and drops the rest.
            baselines_tab = add_tab("baselines_tab", "Baselines");
            // AutoScroll lets the page scroll to whatever is added below the fixed controls.
            baselines_tab.AutoScroll = true;
            add_label(baselines_tab, "Device ID", 8, 12);
            bl_device_id_tb = add(baselines_tab, new TextBox { Name = "bl_device_id_tb", Text = "1001", Location = new Point(75, 8), Width = 80 });
            add_label(baselines_tab, "Chart type", 170, 12);
            // Line and Column share the page as their parent, so Windows Forms keeps exactly one
            // of them checked.
            bl_line_rb = add(baselines_tab, new RadioButton { Name = "bl_line_rb", Text = "Line", Location = new Point(240, 8), Width = 55, Checked = true });
            add(baselines_tab, new RadioButton { Name = "bl_column_rb", Text = "Column", Location = new Point(300, 8), Width = 70 });
            // Each Load builds a new baselines object, passing 0 for Line and 1 for Column, and
            // keeps no reference to it. The device ID goes as the box's raw text.
            add_button(baselines_tab, "bl_load_button", "Load", 380, 7,
                       (s, e) => new baselines(g.get_home_directory(), baselines_tab, bl_device_id_tb.Text, rtg, bl_line_rb.Checked ? 0 : 1));
            // Erase sends the device ID text to rtg as it stands; this handler doesn't look at
            // connected.
            add_button(baselines_tab, "bl_erase_button", "Erase", 460, 7, (s, e) => rtg.erasebaselines(bl_device_id_tb.Text));
            add_label(baselines_tab, "Right-click a chart to copy or save it", 8, 32);
        }
        //------------------------------------------------------------------------
        private void build_settings_tab()
        {
            TabPage tab = add_tab("settings_tab", "Settings");
            add_label(tab, "Irradiance Threshold Low", 8, 12);
            irr_threshold_low_tb = add(tab, new TextBox { Name = "irr_threshold_low_tb", Location = new Point(180, 8), Width = 100 });
            add_label(tab, "Power Off Timer", 8, 42);
            power_off_timer_tb = add(tab, new TextBox { Name = "power_off_timer_tb", Location = new Point(180, 38), Width = 100 });
            add_label(tab, "Threshold Pause", 8, 72);
            threshold_pause_tb = add(tab, new TextBox { Name = "threshold_pause_tb", Location = new Point(180, 68), Width = 100 });
            add_label(tab, "Device IDs", 8, 102);
            dev_ids_tb = add(tab, new TextBox { Name = "dev_ids_tb", Location = new Point(180, 98), Size = new Size(160, 240),
                                                Multiline = true, ScrollBars = ScrollBars.Vertical });
            add_button(tab, "settings_load_button", "Load", 380, 7, settings_load_click);
            add_button(tab, "settings_save_button", "Save", 380, 37, settings_save_click);
            add_button(tab, "settings_apply_button", "Apply to Device", 380, 67, settings_apply_click);
            settings_status_label = add(tab, new Label { Name = "settings_status_label", Location = new Point(380, 102), AutoSize = true });
            // Fills the boxes from g, which already holds what the constructor's configuration
            // read left in it.
            show_settings();
        }
        //------------------------------------------------------------------------
        private void show_settings()
        {
            // Copies g's values into the boxes as text. keep_settings does the reverse, so the two
            // must cover the same four settings.
            irr_threshold_low_tb.Text = g.get_irr_threshold_low();
            power_off_timer_tb.Text = g.get_power_off_timer();
            threshold_pause_tb.Text = g.get_threshold_pause();
            dev_ids_tb.Text = g.get_dev_ids_tb_contents();
        }
        //------------------------------------------------------------------------
        private void keep_settings()
        {
            // Writes the box texts back into g without parsing them, so whatever was typed is what
            // Save and Apply then use.
            g.set_irr_threshold_low(irr_threshold_low_tb.Text);
            g.set_power_off_timer(power_off_timer_tb.Text);
            g.set_threshold_pause(threshold_pause_tb.Text);
            g.set_dev_ids_tb_contents(dev_ids_tb.Text);
        }
        //------------------------------------------------------------------------
        private void settings_load_click(object sender, EventArgs e)
        {
            // Both reads run and their codes are added, and only a sum of 0 shows Loaded. The
            // boxes are refreshed from g either way.
            int code = cfg.read_software_configuration() + cfg.read_device_ids_from_file();
            show_settings();
            settings_status_label.Text = (code == 0) ? "Loaded" : "Load failed";
        }
        //------------------------------------------------------------------------
        private void settings_save_click(object sender, EventArgs e)
        {
            // keep_settings runs first so the files receive the edited boxes rather than what g
            // held before.
            keep_settings();
            // Both writes run, and as with Load, only a summed code of 0 shows Saved.
            int code = cfg.write_software_configuration() + cfg.write_device_ids_to_file();
            settings_status_label.Text = (code == 0) ? "Saved" : "Save failed";
        }
        //------------------------------------------------------------------------
        private void settings_apply_click(object sender, EventArgs e)
        {
            // keep_settings runs first so the device gets the values now in the boxes. Applied is
            // shown whenever apply_device_settings returns, since it gives back no code.
            keep_settings();
            core_c.apply_device_settings(new Multi_Device(), rtg, g);
            settings_status_label.Text = "Applied";
        }
        //------------------------------------------------------------------------
        private void build_calibration_tab()
        {
            TabPage tab = add_tab("calibration_tab", "Calibration");
            add_label(tab, "Irradiance (W/cm2)", 8, 12);
            add(tab, new TextBox { Name = "cal_factor_irr_tb", Location = new Point(130, 8), Width = 120 });
            add_button(tab, "cal_read_meter_button", "Read Meter", 260, 7, (s, e) => cal.set_irradiance_value_in_textbox());
            add_label(tab, "Degrees", 8, 44);
            // The range is -360 to 360 degrees in steps of 0.1; the decimal Value is cast to
            // double for step_degrees.
            cal_degrees_ud = add(tab, new NumericUpDown { Name = "cal_degrees_ud", Location = new Point(130, 40), Width = 120,
                                                           Minimum = -360, Maximum = 360, DecimalPlaces = 1 });
            // Each click passes the box's current value, for example 12.5, to step_degrees.
            add_button(tab, "cal_rotate_button", "Rotate", 260, 39, (s, e) => cal.step_degrees((double)cal_degrees_ud.Value));
            add_button(tab, "qth_on_button", "QTH On", 8, 76, (s, e) => core_c.turn_on_QTH());
            add_button(tab, "qth_off_button", "QTH Off", 100, 76, (s, e) => core_c.turn_off_QTH());
            // auto_calibrate gets the tab and rtg here, and receives the stepper only later, in
            // connect_click.
            cal = new auto_calibrate(tab);
            cal.set_apollo_handle(rtg);
        }
        //------------------------------------------------------------------------
        private void build_cosine_tab()
        {
            TabPage tab = add_tab("cosine_tab", "Cosine Response");
            add_label(tab, "Technology", 8, 12);
            ComboBox technology = add(tab, new ComboBox { Name = "cos_technology_cb", Location = new Point(80, 8), Width = 90,
                                                          DropDownStyle = ComboBoxStyle.DropDownList });
            technology.Items.AddRange(new object[] { "Apollo", "ILT" });
            technology.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so building the tab makes no
            // call into cos, which doesn't exist yet. Only a change made by the user reaches
            // set_technology_type, passing "Apollo" or "ILT".
            technology.SelectedIndexChanged += (s, e) => cos.set_technology_type((string)technology.SelectedItem);
            add_label(tab, "File name", 185, 12);
            add(tab, new TextBox { Name = "cos_response_filename_tb", Location = new Point(250, 8), Width = 150 });
            // serial_number and model_id are read at click time and stay null until a connect
            // succeeds.
            add_button(tab, "cos_start_button", "Start", 415, 7, (s, e) => cos.collect_cosine_response(serial_number, model_id));
            // Cancel only sets the cancel flag on cos; no other call is made from here.
            add_button(tab, "cos_cancel_button", "Cancel", 497, 7, (s, e) => cos.set_cancel_flag(true));
            add_button(tab, "cos_test_stepper_button", "Test Stepper", 579, 7, (s, e) => cos.test_stepper());
            string[] rotations = { "+90 Deg", "-90 Deg", "+10 Deg", "-10 Deg", "+1 Deg", "-1 Deg" };
            // Six buttons spaced 82 px apart from x = 8 (8, 90, 172, 254, 336, 418), named
            // cos_rotate_0 to cos_rotate_5.
            for (int i = 0; i < rotations.Length; i++)
            {
                // The handler reads the clicked button's own text, such as "-10 Deg", so it
                // doesn't depend on the loop variable.
                add_button(tab, "cos_rotate_" + i, rotations[i], 8 + i * 82, 40, (s, e) => cos.rotate_adjust(((Button)s).Text));
            }
            add(tab, new Label { Name = "cos_resp_status_label", Location = new Point(510, 44), AutoSize = true });
            add_chart(tab, "cos_resp_chart", "Cosine Response", 8, 76, 716, 360);
            // cos receives g and rtg here; connect_click adds the stepper later.
            cos = new cosine_response(tab);
            cos.g = g;
            cos.set_apollo_handle(rtg);
        }
        //------------------------------------------------------------------------
        private void build_final_test_tab()
        {
            TabPage tab = add_tab("final_test_tab", "Final Test");
            add_label(tab, "Product", 8, 12);
            ft_product_cb = add(tab, new ComboBox { Name = "ft_product_cb", Location = new Point(70, 8), Width = 140,
                                                    DropDownStyle = ComboBoxStyle.DropDownList });
            ft_product_cb.Items.AddRange(new object[] { "Robot I Standard", "Robot II Standard", "Far Standard", "254 Low Energy 1", "Sliver 254" });
            // Index 1 makes Robot II Standard the default product.
            ft_product_cb.SelectedIndex = 1;
            add_label(tab, "Wavelength", 220, 12);
            ft_wavelength_cb = add(tab, new ComboBox { Name = "ft_wavelength_cb", Location = new Point(295, 8), Width = 70,
                                                       DropDownStyle = ComboBoxStyle.DropDownList });
            ft_wavelength_cb.Items.AddRange(new object[] { "254nm", "222nm" });
            ft_wavelength_cb.SelectedIndex = 0;
            add_label(tab, "Distance (cm)", 375, 12);
            // Minimum stays at its default of 0, so distances run from 0 to 500 cm in steps of
            // 0.1, starting at 30.
            ft_distance_ud = add(tab, new NumericUpDown { Name = "ft_distance_ud", Location = new Point(460, 8), Width = 60,
                                                          Maximum = 500, DecimalPlaces = 1, Value = 30 });
            ft_cal_only_cb = add(tab, new CheckBox { Name = "ft_cal_only_cb", Text = "Calibration only", Location = new Point(535, 10), AutoSize = true });
            add_button(tab, "ft_run_button", "Run", 8, 40, final_test_run_click);
            add_button(tab, "ft_cancel_button", "Cancel", 90, 40, (s, e) => ft.process_cancel());
            add_button(tab, "ft_post_button", "Post to Web", 172, 40, post_to_web_click);
            ft_result_label = add(tab, new Label { Name = "ft_result_label", Location = new Point(280, 44), AutoSize = true });
            add(tab, new TextBox { Name = "final_test_main_tb", Location = new Point(8, 76), Size = new Size(716, 360),
                                   Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical });
            // final_test receives rtg and g through its apollo_c and glb fields rather than
            // through its constructor.
            ft = new final_test(tab);
            ft.apollo_c = rtg;
            ft.glb = g;
        }
        //------------------------------------------------------------------------
        private void final_test_run_click(object sender, EventArgs e)
        {
            // The calibration factor is read from the sensor on every Run and used both for ft.run
            // and, together with the model ID, for get_device_min_irradiance, so a reconnect to
            // another device takes effect at the next Run.
            double cf = core_c.get_apollo_cal_factor_val(rtg);
            // Combo selections are passed as their display text, the distance as a double, and the
            // application's own version from Application.ProductVersion. The code returned is
            // shown as it is.
            int code = ft.run(serial_number, cf, model_id, (string)ft_product_cb.SelectedItem, (string)ft_wavelength_cb.SelectedItem,
                              (double)ft_distance_ud.Value, Application.ProductVersion,
                              core_c.get_device_min_irradiance(model_id, cf), ft_cal_only_cb.Checked);
            ft_result_label.Text = "Result code " + code;
        }
        //------------------------------------------------------------------------
        private void post_to_web_click(object sender, EventArgs e)
        {
            try
            {
                // Posts the file that g names as the recording file to the page titled Calibration
                // Reports, using a new wordpress_connect for each click.
                new wordpress_connect().post_file_to_page("Calibration Reports", g.get_recording_file_name());
                ft_result_label.Text = "Posted";
            }
            catch (Exception ex)
            {
                // Any exception stops the post, and GetBaseException makes the label show the
                // innermost exception's message rather than a wrapper's.
                ft_result_label.Text = "Post failed: " + ex.GetBaseException().Message;
            }
        }
        //------------------------------------------------------------------------
        private void build_electrical_tab()
        {
            TabPage tab = add_tab("electrical_tab", "Electrical Test");
            srs_quick_cb = add(tab, new CheckBox { Name = "srs_quick_cb", Text = "Quick test", Location = new Point(8, 10), AutoSize = true });
            srs_uncertainty_cb = add(tab, new CheckBox { Name = "srs_uncertainty_cb", Text = "Uncertainty cycle", Location = new Point(110, 10), AutoSize = true });
            add_button(tab, "srs_run_button", "Run", 250, 7, electrical_run_click);
            add_button(tab, "srs_stop_button", "Stop", 332, 7, (s, e) => g.set_srs_test_active(false));
            srs_result_label = add(tab, new Label { Name = "srs_result_label", Location = new Point(420, 12), AutoSize = true });
            // The grid is read-only and offers no blank row for user entry.
            srs_grid = add(tab, new DataGridView { Name = "srs_grid", Location = new Point(8, 40), Size = new Size(716, 396),
                                                   AllowUserToAddRows = false, ReadOnly = true });
        }
        //------------------------------------------------------------------------
        private void electrical_run_click(object sender, EventArgs e)
        {
            // srs is created and its port opened only at the first Run; later runs reuse the same
            // object and port for as long as the window is open.
            if (srs == null)
            {
                srs = new srs_cs580();
                srs.g = g;
                srs.config_and_open_rtgom_port(srs.get_class_port_id());
            }
            // The active flag is set before run_test, and Stop clears it through g.
            g.set_srs_test_active(true);
            // Convert.ToInt32 gives 0 for a null fw_version, as before any connect, and throws for
            // text that is not a whole number.
            int code = srs.run_test(rtg, serial_number, model_id, Convert.ToInt32(fw_version), srs_grid,
                                    srs_quick_cb.Checked, srs_uncertainty_cb.Checked);
            srs_result_label.Text = "Result code " + code;
        }
        //------------------------------------------------------------------------
        private void connect_click(object sender, EventArgs e)
        {
            // The combo index maps through transport_values: 0 (USB) gives 0, and 1 (WiFi) gives
            // 2.
            int transport = transport_values[transport_cb.SelectedIndex];
            int code;

            // The transport type is stored in g before the attempt, so it holds the new choice
            // even if connecting fails.
            g.set_transport_type(transport);
            info_label.Text = "Connecting...";
            // DoEvents lets Connecting... be painted before the connect call holds up the UI
            // thread.
            Application.DoEvents();
            // The interface is closed first so that a repeated Connect starts from a closed port.
            rtg.close_rtgom_port();
            if (transport == (int)RTG_ENUM.RTG_WIFI)
            {
                List<string> ip_addresses = new List<string>();
                List<string> udp_ports = new List<string>();
                // A read error or an empty list ends the attempt here. Otherwise only the first
                // address and the first UDP port are used, with g's retry count.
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
            // A failed connect returns before any device info is read, so serial_number,
            // fw_version and model_id keep the values of any earlier connect.
            if (code != 0)
            {
                info_label.Text = "Connect failed, code " + code;
                return;
            }

            // get_apollo_info fills these by ref; of these locals, only cal_date and cal_factor
            // are used here.
            string cal_date = null, update_secs = null, rf = null, dose_target = null, cal_factor = null,
                   dose_all_time = null, dose_timeout_secs = null;
            core_c.get_apollo_info(rtg, ref fw_version, ref model_id, ref cal_date, ref update_secs, ref rf,
                                   ref dose_target, ref cal_factor, ref dose_all_time, ref dose_timeout_secs);
            // Trim removes leading and trailing whitespace from the reply.
            serial_number = rtg.send_generic_rtgom_command("getserialno").Trim();
            double cal_factor_val;
            // A cal_factor that doesn't parse, null included, leaves cal_factor_val at 0, so CF
            // shows as 0.
            double.TryParse(cal_factor, out cal_factor_val);
            connected = true;
            // CF is shown divided by 1e12 with four significant digits; for example, 2500000000000
            // shows as 2.5.
            info_label.Text = "SN " + serial_number + ", FW " + fw_version + ", Model " + model_id + ", Cal " + cal_date +
                              ", CF " + (cal_factor_val / 1.0e12).ToString("G4");

            // A stepper that is still active is reused, while one that is missing or inactive is
            // replaced by a new one.
            if ((stp == null) || (stp.stepper_active() == false))
            {
                stp = new stepper();
            }
            // If the new stepper isn't active either, the three jobs keep whatever stepper they
            // were given before, and the label says none was found.
            if (stp.stepper_active() == false)
            {
                info_label.Text += " (motion controller not found)";
                return;
            }
            // All three jobs get the same stepper object.
            cal.s = stp;
            cos.s = stp;
            ft.s = stp;
        }
    }
}
