/*
 * Holds program-wide settings as private fields reached through get/set method pairs. The
 * constructor assigns nothing, so every field keeps its C# default (null, 0 or false) until
 * set_defaults runs. set_defaults fills every field except active_device_friendly_name, which
 * stays null until its setter is called. Several numeric-looking settings are stored as strings.
 */
namespace Apollo
{
    public class globals_class
    {
        private bool rescan_devices;
        /// <summary>
        /// Stored as text; set_defaults gives it an empty string.
        /// </summary>
        private string irr_threshold_low;
        /// <summary>
        /// Text forms of numbers: set_defaults gives "5" here and "2" for threshold_pause.
        /// </summary>
        private string power_off_timer;
        private string threshold_pause;
        /// <summary>
        /// Null after set_defaults. append_dev_ids_tb_contents builds on it.
        /// </summary>
        private string dev_ids_tb_contents;
        private string home_directory;
        /// <summary>
        /// set_defaults sets transport 0, discovery 1 and friendly name 0.
        /// </summary>
        private int transport_type;
        private int discovery_type;
        private int friendly_name_type;
        /// <summary>
        /// The only field that set_defaults leaves untouched.
        /// </summary>
        private string active_device_friendly_name;
        private int udp_retries;
        private string recording_file_name;
        /// <summary>
        /// 1.5 after set_defaults.
        /// </summary>
        private double full_scale_v;
        private bool srs_test_active;

        //------------------------------------------------------------------------
        public globals_class()
        {
        }
        //------------------------------------------------------------------------
        //------------------------------------------------------------------------
        public void set_defaults()
        {
            // Overwrites every setting except active_device_friendly_name. Calling it later
            // discards values set through the setters, apart from that one.
            home_directory = "Example Optics Co";
            rescan_devices = true;
            irr_threshold_low = "";
            power_off_timer = "5";
            threshold_pause = "2";
            // Null rather than empty, so get_dev_ids_tb_contents returns null until something is
            // set or appended.
            dev_ids_tb_contents = null;
            transport_type = 0;
            discovery_type = 1;
            friendly_name_type = 0;
            udp_retries = 20;
            // Null until set_recording_file_name is called.
            recording_file_name = null;
            full_scale_v = 1.5;
            srs_test_active = false;
        }
        //------------------------------------------------------------------------
        //------------------------------------------------------------------------
        public void set_srs_test_active(bool x)
        {
            srs_test_active = x;
        }
        //------------------------------------------------------------------------
        public bool get_srs_test_active()
        {
            return (srs_test_active);
        }
        //------------------------------------------------------------------------
        public void set_full_scale_v(double x)
        {
            full_scale_v = x;
        }
        //------------------------------------------------------------------------
        public double get_full_scale_v()
        {
            return (full_scale_v);
        }
        //------------------------------------------------------------------------
        public void set_rescan_devices(bool x)
        {
            rescan_devices = x;
        }
        //------------------------------------------------------------------------
        public bool get_rescan_devices()
        {
            return (rescan_devices);
        }
        //------------------------------------------------------------------------
        public void set_dev_ids_tb_contents(string x)
        {
            dev_ids_tb_contents = x;
        }
        //------------------------------------------------------------------------
        public void append_dev_ids_tb_contents(string x)
        {
            // String += treats null as empty, so appending to null contents gives just x.
            // Appending a null x leaves the contents unchanged, or makes them empty if they were
            // null.
            dev_ids_tb_contents += x;
        }
        //------------------------------------------------------------------------
        //------------------------------------------------------------------------
        public string get_dev_ids_tb_contents()
        {
            // May return null.
            return (dev_ids_tb_contents);
        }
        //------------------------------------------------------------------------
        public void set_irr_threshold_low(string x)
        {
            irr_threshold_low = x;
        }
        //------------------------------------------------------------------------
        public string get_irr_threshold_low()
        {
            return (irr_threshold_low);
        }
        //------------------------------------------------------------------------
        public void set_power_off_timer(string x)
        {
            power_off_timer = x;
        }
        //------------------------------------------------------------------------
        public string get_power_off_timer()
        {
            return (power_off_timer);
        }
        //------------------------------------------------------------------------
        public void set_threshold_pause(string x)
        {
            threshold_pause = x;
        }
        //------------------------------------------------------------------------
        public string get_threshold_pause()
        {
            return (threshold_pause);
        }
        //------------------------------------------------------------------------
        public void set_home_directory(string x)
        {
            home_directory = x;
        }
        //------------------------------------------------------------------------
        public string get_home_directory()
        {
            // Null before set_defaults or set_home_directory is called.
            return (home_directory);
        }
        //-----------------------------------------------
        public void set_friendly_name_type(int x)
        {
            friendly_name_type = x;
        }
        //------------------------------------------------------------------------
        public int get_friendly_name_type()
        {
            return (friendly_name_type);
        }
        //------------------------------------------------------------------------
        public void set_discovery_type(int x)
        {
            discovery_type = x;
        }
        //------------------------------------------------------------------------
        public int get_discovery_type()
        {
            return (discovery_type);
        }
        //------------------------------------------------------------------------
        public void set_transport_type(int x)
        {
            transport_type = x;
        }
        //------------------------------------------------------------------------
        public int get_transport_type()
        {
            return (transport_type);
        }
        //-------------------------------------------------------------------
        public void set_active_device_friendly_name(string x)
        {
            active_device_friendly_name = x;
        }
        //------------------------------------------------------------------------
        public string get_active_device_friendly_name()
        {
            // Null unless set_active_device_friendly_name has been called.
            return (active_device_friendly_name);
        }
        //------------------------------------------------------------------------
        public void set_udp_retries(int x)
        {
            udp_retries = x;
        }
        //------------------------------------------------------------------------
        public int get_udp_retries()
        {
            return (udp_retries);
        }
        //------------------------------------------------------------------------
        public void set_recording_file_name(string x)
        {
            recording_file_name = x;
        }
        //-------------------------------------------------------------
        public string get_recording_file_name()
        {
            return (recording_file_name);
        }
    }
}
