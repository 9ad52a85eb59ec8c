using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using System.IO.Ports;
using System.Net.Sockets;





namespace Apollo
{
    /// <summary>
    /// Front end for one meter over one transport. Call an initialize_interface overload before
    /// anything else, because every command dispatches on transport_type and uses the transport
    /// object that overload created.
    /// </summary>
    public class RTG_Interface
    {
        // Module variable list
        private int transport_type;         // RTG_USB = 0, RTG_WIFI = 2, RTG_BT = 3, RTG_USB_LEGACY = 4

        private RTG_Serial_Transport rtg_serial;     // Serial_USB object

        private RTG_UDP_Transport rtg_udp;          // UDP object

        private int udp_receive_time_out;       // milliseconds

        private int max_retries;

        private int baud_rate;



        // Initialize for a USB/BT meter
        public int initialize_interface(int transport)
        {
            // This accepts 0..4, but only the USB, BT and legacy USB values open a serial port
            // here. Any other accepted value returns 0 without creating a transport.
            if (transport < 0 || transport > 4)
            {
                return 1;     // Specified transport type is out of range
            }
            else
            {
                transport_type = transport;
                // This is a fixed retry count for serial meters. The WiFi overload takes it from
                // the caller instead.
                max_retries = 10;

                if (transport_type == (int)RTG_ENUM.RTG_USB || transport_type == (int)RTG_ENUM.RTG_BT || transport_type == (int)RTG_ENUM.RTG_USB_LEGACY)
                {
                    switch (transport_type)
                    {
                        case (int)RTG_ENUM.RTG_USB:
                            // The baud rate picks both the port probe below and the line
                            // terminator used in RTG_Serial_Transport, where 115200 sends "\r" and
                            // everything else sends "\n".
                            baud_rate = 9600;
                            break;
                        case (int)RTG_ENUM.RTG_BT:
                            baud_rate = 115200;
                            break;
                        case (int)RTG_ENUM.RTG_USB_LEGACY:
                            baud_rate = 57600;
                            break;

                    }

                    // The constructor probes every serial port on the PC at this baud rate, so
                    // this line can take several seconds per port.
                    rtg_serial = new RTG_Serial_Transport(-1, baud_rate, true);

                    // "None" is the scan's not-found value.
                    if (rtg_serial.get_class_port_id() == "None")
                    {
                        return 2;           // Port not found
                    }
                    else
                    {
                        rtg_serial.config_and_open_rtgom_port(rtg_serial.get_class_port_id(), baud_rate);
                    }
                }
            }


            return 0;     // Success
        }





        // Initialize for a WiFi meter
        public int initialize_interface(int transport, string ip_address, string udp_port, int retries)
        {
            // This accepts 0..2, but only RTG_WIFI creates a transport. Any other value leaves
            // ping_pass false and ends in return 3.
            if (transport < 0 || transport > 2)
            {
                return 1;     // Specified transport type is out of range
            }
            else
            {
                transport_type = transport;
                max_retries = retries;
                bool ping_pass = false;


                if (transport_type == (int)RTG_ENUM.RTG_WIFI)
                {
                    try
                    {
                        // A non-numeric port string throws here, and so do a bad IP string and a
                        // failing ping in the constructor. All of them land in the catch and
                        // return 2.
                        int port_num = Convert.ToInt32(udp_port);

                        rtg_udp = new RTG_UDP_Transport(ip_address, port_num, ref ping_pass);
                    }
                    catch
                    {
                        return 2;       // Couldn't create UDP port
                    }
                }

                // A meter that fails the ping still has its transport object kept, but the caller
                // gets 3.
                if (ping_pass == false)
                {
                    return 3;       // Meter did not answer the ping
                }
            }
            return 0;     // Success
        }


        // This function returns the MAC address in the case of USB/BT and the IP address
        // in the case of WiFi
        // FunctionReturns: Success - MAC Address or IP Address
        //                  Fail - "Error"
        public string get_network_name()
        {
            try
            {
                // For serial transports this is the name found by the scan, such as "COM34". For
                // WiFi it is "ip:port".
                if (transport_type == (int)RTG_ENUM.RTG_USB || transport_type == (int)RTG_ENUM.RTG_BT || transport_type == (int)RTG_ENUM.RTG_USB_LEGACY)
                {
                    return rtg_serial.get_class_port_id();
                }
                else if (transport_type == (int)RTG_ENUM.RTG_WIFI)
                {
                    return rtg_udp.get_class_ip_address();
                }
            }
            catch
            {
                return "Error";
            }

            return "Error";
        }



        // This function returns the transport type of the meter
        public int get_transport_type()
        {
            return transport_type;
        }


        // This function closes the RTG-OM com port
        public int close_rtgom_port()
        {
            try
            {
                if (transport_type == (int)RTG_ENUM.RTG_USB || transport_type == (int)RTG_ENUM.RTG_BT || transport_type == (int)RTG_ENUM.RTG_USB_LEGACY)
                {
                    return rtg_serial.close_serial_port();
                }
            }
            catch
            {
                return 0;
            }

            return 0;
        }



        // This function returns the amount of milliseconds to wait before attempting a response.  This compensates for the timing requirements of 
        // long format UDP responses.
        private int get_command_delay(string command_str)
        {
            // This always returns 0. udp_receive_time_out is therefore 0, which the UDP socket
            // treats as no timeout, so UDP receives wait until a packet arrives.
            return 0;
        }


        // This function sets the amount of seconds to wait before attempting a response.
        private void set_command_delay(string command_str)
        {
            udp_receive_time_out = get_command_delay(command_str);
        }



        // This function sends a command to the RTG-OM meter.  The command is sent depending on the type
        // of connection (USB/WiFi/BT).
        public int send_rtgom_command(string rtg_cmd)
        {
            // Give the UDO struct the right amount of time to receive a response based on the command.  Long, info format responses sometimes take > 1 second in UDP.
            // This is a function of the UDP transport and does not pertain to USB cmmunications.

            set_command_delay(rtg_cmd);

            if (transport_type == (int)RTG_ENUM.RTG_USB || transport_type == (int)RTG_ENUM.RTG_BT || transport_type == (int)RTG_ENUM.RTG_USB_LEGACY)
            {
                return (rtg_serial.send_text(rtg_cmd));
            }
            else if (transport_type == (int)RTG_ENUM.RTG_WIFI)
            {
                return (rtg_udp.send_text(rtg_cmd));
            }

            return 0;
        }


        // This function returns the response from the RTG_OM device.  It implements the logic of which
        // transport method is to be used.
        public string receive_rtgom_response()
        {
            if (transport_type == (int)RTG_ENUM.RTG_USB || transport_type == (int)RTG_ENUM.RTG_BT || transport_type == (int)RTG_ENUM.RTG_USB_LEGACY)
            {
                return (rtg_serial.receive_line());
            }
            else if (transport_type == (int)RTG_ENUM.RTG_WIFI)
            {
                return (rtg_udp.receive_line(udp_receive_time_out));
            }
            else
            {
                return "Error";
            }
        }






        // This functions sends a command to the RTG-OM device and returns a single line response.
        // FunctionReturns: Success - single line response string
        //                  Fail - "Error"
        public string send_generic_rtgom_command(string command_str)
        {
            string response_str = "Error";
            int attempts = 0;
            bool exit_loop = false;

            // This is a retry loop that resends the whole command. If max_retries is 0 or less the
            // body never runs and "Error" is returned.
            while ((exit_loop == false) && (attempts < max_retries))
            {
                if (send_rtgom_command(command_str) == 0)
                {
                    // This gives the meter 100 ms before the read. The serial ReadLine would block
                    // anyway, so the wait mainly matters for UDP.
                    System.Threading.Thread.Sleep(100);
                    response_str = receive_rtgom_response();

                }
                else
                {
                    response_str = "Send Error";
                }

                // Transport failures are reported as strings containing "Error", and the meter
                // reports failure as "-999". Any other text, including meter error codes like
                // "-500", counts as success and ends the loop.
                if (response_str.Contains("Error") || response_str.Contains("-999"))
                {
                    attempts = attempts + 1;
                    // With max_retries 10 this adds 100 ms after failures 6 through 10. With
                    // max_retries below 5 the threshold is negative, so every failure waits the
                    // extra 100 ms.
                    if (attempts > (max_retries - 5))       // Give it a little bit longer on reaching half way
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                else
                {
                    exit_loop = true;
                }
            }
            // After all retries fail this returns the last error text, not a fixed "Error".
            return response_str;
        }


        // This command sends the RTGOM command, but does not wait for a response until called by rece_rtgom_response_all
        public int send_rtgom_command_no_delay(string rtg_cmd)
        {
            // Serial transports send without the per-character delay; WiFi sends as usual.
            if (transport_type == (int)RTG_ENUM.RTG_USB || transport_type == (int)RTG_ENUM.RTG_BT || transport_type == (int)RTG_ENUM.RTG_USB_LEGACY)
            {
                return (rtg_serial.send_text_no_delay(rtg_cmd));
            }
            else if (transport_type == (int)RTG_ENUM.RTG_WIFI)
            {
                return (rtg_udp.send_text(rtg_cmd));
            }

            return 0;
        }


        // This functions sends a command to the RTG-OM device and returns a single line response without any delay
        // FunctionReturns: Success - single line response string
        //                  Fail - "Error"
        public string send_generic_rtgom_command_no_delay(string command_str)
        {
            string response_str = null;

                // This makes a single attempt with no retry.
                if (send_rtgom_command_no_delay(command_str) == 0)
                {
                    response_str = receive_rtgom_response();

                }
                else
                {
                    response_str = "Send Error";
                }

            return response_str;
        }





        // This function returns the response from the RTG_OM device.  It implements the logic of which
        // transport method is to be used.
        public string receive_rtgom_response_all()
        {
            if (transport_type == (int)RTG_ENUM.RTG_USB || transport_type == (int)RTG_ENUM.RTG_BT || transport_type == (int)RTG_ENUM.RTG_USB_LEGACY)
            {
                return (rtg_serial.receive_all());
            }
            else if (transport_type == (int)RTG_ENUM.RTG_WIFI)
            {
                return (rtg_udp.receive_all(udp_receive_time_out));
            }

            return "Error";
        }


        // This function returns true if the supplied command has a response with
        // more than one line (ended with an "End" indicator)
        private bool multi_line_response(string command_str)
        {
            // This is a substring test, so any command containing one of these words, with or
            // without arguments, is treated as multi-line.
            if (command_str.Contains("getlogdata") || (command_str.Contains("gd")) || command_str.Contains("getall") || command_str.Contains("getinfo")
                || command_str.Contains("help") || command_str.Contains("getpeak") || command_str.Contains("wf") || command_str.Contains("getdeviceids")
                || command_str.Contains("getbaselines") || command_str.Contains("stream"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }



        // This functions sends a command to the RTG-OM device and returns a single line response.  Since the timing of the response
        // depends on the application, it waits for command_delay_secs to being reading.
        // FunctionReturns: Success - single line response string
        //                  Fail - "Error"
        public string send_generic_rtgom_command_receive_all(string command_str, int command_delay_secs)
        {
            string response_str = "Error";
            int attempts = 0;
            bool exit_loop = false;
            bool multiline = multi_line_response(command_str);

            while ((exit_loop == false) && (attempts < max_retries))
            {
                if (send_rtgom_command(command_str) == 0)
                {
                    // Serial receive_all returns only what is already buffered, so the caller's
                    // delay is what lets a multi-line reply arrive. For UDP the receive itself
                    // waits for packets, so no sleep is needed.
                    if (transport_type == (int)RTG_ENUM.RTG_USB || transport_type == (int)RTG_ENUM.RTG_BT 
                                                                || transport_type == (int)RTG_ENUM.RTG_USB_LEGACY)
                    {
                        if (multiline == true)
                        {
                            // The delay is in seconds, so 3 becomes 3000 ms.
                            System.Threading.Thread.Sleep(command_delay_secs * 1000);
                        }
                    }

                    if (multiline == true)
                    {
                        response_str = receive_rtgom_response_all();
                    }
                    else
                    { 
                        response_str = receive_rtgom_response(); 
                    }
                }
                else
                {
                    response_str = "Send Error";
                }

                if (response_str.Contains("Error") || response_str.Contains("-999"))
                {
                    attempts = attempts + 1;
                    if (attempts > (max_retries - 5))       // Give it a little bit longer on reaching half way
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                else
                {
                    exit_loop = true;
                }
            }
            return response_str;
        }




        // This functions sends a command to the RTG-OM device and returns the lines of a multi line response joined together.
        // FunctionReturns: Success - the joined response string
        //                  Fail - a response containing the appropriate transport error message
        public string send_generic_rtgom_cmd_multiline_response(string command_str)
        {
            string response_str = "Error";
            int attempts = 0;
            bool exit_loop = false;

            while ((exit_loop == false) && (attempts < max_retries))
            {
                if (send_rtgom_command(command_str) == 0)
                {
                    bool cont_loop = false;
                    // Each attempt gathers its reply afresh, so lines of a failed attempt are not kept.
                    response_str = null;
                    // This inner loop reads lines until a terminator. A transport error counts as
                    // one attempt and goes back to resending the command, and the last error is
                    // returned once the attempts run out.
                    while (!cont_loop)
                    {
                        string line = receive_rtgom_response();
                        // Meter error codes are returned as the whole result and end every loop
                        // without a retry.
                        if (line.Contains("-500")||line.Contains("-998"))
                        {
                            // In this case, we did send the command but we got back an error from the device indicating
                            // that the command was not valid (msg -500), or too many files were requested (-998)
                            response_str = line;
                            cont_loop = true;
                            exit_loop = true;
                        }
                        else if (line.Contains("**End**"))
                        {
                            cont_loop = true;
                            exit_loop = true;
                        }
                        else if (line.Contains("Error") || line.Contains("-999"))
                        {
                            response_str = line;
                            attempts = attempts + 1;
                            if (attempts > (max_retries - 5))       // Give it a little bit longer on reaching half way
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            cont_loop = true;
                        }
                        else if (line.Contains("Start**") == false)
                        {
                            // Lines are joined with no separator. The serial ReadLine drops "\n",
                            // so each line keeps its trailing "\r".
                            response_str = response_str + line;
                        }
                    }
                }
                else
                {
                    response_str = "Send Error";
                    exit_loop = true;
                }
            }
            return response_str;
        }




        // This function returns the firmware version of the RTG-OM device.
        // FunctionReturns: Success - <version_string>
        //                  Failure - "Error"
        public string getfwversion()
        {

            return send_generic_rtgom_command("getfwversion");
        }
        // This function returns the model name of the RTG-OM device.
        // FunctionReturns: Success - <model_name>
        //                  Failure - "Error"
        public string getmodelname()
        {
            return send_generic_rtgom_command("getmodelname");

        }

        // This function resets the Thresholding variables and any OD measurement in progress.
        // FunctionReturns: Success - "ACK"
        //                  Fail - "Error"
        public string set100perc()
        {
            return send_generic_rtgom_command("set100perc");
        }


        // This functions returns the friendly name of the meter.  The return value does NOT include
        // the customer supplied string.
        // FunctionReturns: Success - <name>
        //                  Fail - "Error"
        public string getfriendlyname()
        {
            return send_generic_rtgom_command("getfriendlyname");
        }


        // This function returns the auxillary serial number of the RTG-OM device.  For those units
        // without an auxillary serial number, it returns "None".
        // FunctionReturns: Success - <auxserialno>
        //                  Fail - "Error"
        public string getauxserialno()
        {
            return send_generic_rtgom_command("getauxserialno");
        }


        // This function returns the date/time in the following format:
        //      YYYY-MM-DD HH:MM:SS
        // FunctionReturns: Success - date/time string
        //                  Fail - "Error"
        public string getdatetime()
        {
            return send_generic_rtgom_command("getdatetime");

        }


        // This function returns the Calibration and Calibration Due Date of the 
        // RTG-OM device in the form:
        //      Cal Date: YYYY-MM-DD
        //      Cal Due Date: YYYY-MM-DD
        // FunctionReturns: Success - Calibration date string
        //                  Fail - "Error"
        public string getecaldate()
        {
            return send_generic_rtgom_command("getecaldate");
        }


        // This function returns the numberical form of the ambient light level.
        // FunctionReturns: Success - numerical ambient level
        //                  Fail - "Error"
        public string getambientlevel()
        {
            return send_generic_rtgom_command("getambientlevel");

        }


        // This function sets the #define value of FEEDBACK_RES in rtgom2.c 
        // FunctionReturns: Success - OK string
        //                  Fail - "Error"
        public string usefeedbackres()
        {

            return send_generic_rtgom_command("usefeedbackres");
        }


        // This function gets the value of the Feedback R.  The value of R is specific to each unit.
        // These are the only two irr_meas_mode settings 
        //          IRR_MEAS_MODE_10_BIT 0
        //          IRR_MEAS_MODE_13_BIT 2
        // FunctionReturns: Success - Feedback Resistor string
        public string getfeedbackres()
        {
            return send_generic_rtgom_command("getfeedbackres");

        }


        // This function returns the current sample time in Milliseconds.
        // FunctionReturns: Success - sample time string
        public string getsampletime()
        {
            return send_generic_rtgom_command("getsampletime");
        }


        // This function returns the current
        // FunctionReturns: Success - current string
        public string getcurrent()
        {
            return send_generic_rtgom_command("getcurrent");

        }


        // This function creates a temporary calibration factor based upon the number 
        // supplied in the command string.  Send cal_factor_temp <#> where # is is 
        // the calibration factor to use with the sensor.
        //
        // FunctionReturns: Success - "OK"
        //                  Fail - "Error"
        public string usecalfactortemp(int cal_factor_num)
        {
            string cmd = "usecalfactortemp " + String.Format("{0}", cal_factor_num);

            return send_generic_rtgom_command(cmd);
        }


        // This function sets up a temporary sample time in milliseconds from the passed in number
        // FunctionReturn: Success - returns OK string
        //                 Fail - returns "Error"
        public string setsampletimetemp(int sampletime_ms)
        {
            return (send_generic_rtgom_command("setsampletimetemp "+String.Format("{0}", sampletime_ms)));
        }


        // This function sets the user defined (defined by dealer and installer) friendly name of the RTG-OM.  The entire
        // command passed to the RTG-OM contains the command string setfriendlyname and [user_string], it all must
        // be a total of 40 or less ASCII characters.
        // FunctionReturns: Success - "OK"
        //                  Fail - "Error"
        public string setfriendlyname(string friendly_name)
        {

            return send_generic_rtgom_command("setfriendlyname "+ friendly_name);
        }


        // This function sets whether the feedback resistor related to 
        // FunctionReturn: Success - returns OK string
        //                 Fail - returns "Error"
        public string usefeedbackrestemp(int rf_num)
        {
            return send_generic_rtgom_command("usefeedbackrestemp " + String.Format("{0}", rf_num));
        }




        // This function erases the user supplied calibration factor from flash memory.  It does NOT change the 
        // the calibration factor, restoring the system calibration factor.  
        // The factor_no is the position in the user calibration factor array that contains the factor.  1
        // refers to the first factor, and 20 refers to the last factor.  
        // FunctionReturn: Success - returns OK string
        //                 Fail - returns "Error"
        public string erasecalfactor(int factor_no)
        {
            return send_generic_rtgom_command("erasecalfactor " + String.Format("{0:N0}", factor_no));
        }


        // This funtion sets the date and time of the RTG-OM device.  The format must be
        //          YYYY-MM-DD HH:SS
        // If the format is incorrect, "Error" is returned.
        // FunctionReturn: Success - "OK"
        //                  Failure - "Error"
        public string setdatetime(string dt_str)
        {

            return send_generic_rtgom_command("setdatetime "+ dt_str);
        }


        // This funcion returns the calibration factor of an unused user supplied entry given the 
        // the position in the user supplied calibration factor array.  1 refers to the first factor, and
        // 20 refers to the last factor.
        // FunctionReturn: Success - looks like: "Dev: 1, val: 123"
        //                 Fail - "Error", or "factor is null"
        public string getcalfactor(int factor_no)
        {
            return send_generic_rtgom_command("getcalfactor " + String.Format("{0:N0}", factor_no));
        }


        // This function sets the bias setting of the RTG-OM-EX to 0 volts.  Otherwise, RTG400 meters
        // will return the "-807: EX Only" error
        // FunctionReturn: Success - "OK"
        //                 Fail - "Error" or "-807: EX Only"
        public string set0vbias()
        {

            return send_generic_rtgom_command("set0vbias");
        }


        // This function sets the bias setting of the RTG-OM-EX to 5 volts.  Otherwise, RTG400 meters
        // will return the "-807: EX Only" error
        // FunctionReturn: Success - "OK"
        //                 Fail - "Error" or "-807: EX Only"
        public string set5vbias()
        {
            return send_generic_rtgom_command("set5vbias");
        }


        // Thsi function clears the stored ambient level and improves any accuracy of measurements being taken.
        // FunctionReturn: Success - "OK"
        //                 Fail - "Error"
        public string clearambientlevel()
        {
            return send_generic_rtgom_command("clearambientlevel");

        }


        // This function sets the ambient level with the value indicated by the response to "getambientlevel" command.  This should
        // be done with the loudspeaker disabled while within the installation environment.
        // FunctionReturn: Success - "OK"
        //                 Fail - "Error"
        public string setambientlevel()
        {

            return send_generic_rtgom_command("setambientlevel");
        }


        // This function resets the peak and closes the peak window.  It does not stop the internal timer from running and
        // evaluating the peak and it's timestamp.
        // FunctionReturn: Success - "OK"
        //                 Fail - "Error"
        public string startpeak()
        {
            return send_generic_rtgom_command("startpeak");

        }


        // This function stops the sampling for the peak value.
        // FunctionReturn: Success - "OK"
        //                 Fail - "Error"
        public string stoppeak()
        {
            return send_generic_rtgom_command("stoppeak");
        }



        // This function starts the integration.
        // FunctionReturn: Success - "Integration Started\r
        //                 Fail - "Error"
        public string startintegrate()
        {
            return send_generic_rtgom_command("startintegrate");
        }



        // This function stops the integration.
        // FunctionReturn: Success - "OK"
        //                 Fail - "Error"
        public string stopintegrate()
        {
            return send_generic_rtgom_command("stopintegrate");
        }






        // This function gets the low threshold value in irradiance units, in this case the units must be
        // in the form of W/M^2 for the threshold pause mode to work
        // FunctionReturn: Success - data in the form: "8.0\r"
        //                 Fail - "Error"
        public string getirrthresholdlow()
        {
            return send_generic_rtgom_command("getirrthresholdlow");
        }


        // This function gets the length of time the clock has been without a change in accumulated OD is needed
        // before the unit powers off
        // FunctionReturn: Success - data in the form: "11"
        //                 Fail - "Error"
        public string getpowerofftimer()
        {
            return send_generic_rtgom_command("getpowerofftimer");

        }


        // This function gets the threshold pause setting of the meter
        // FunctionReturn: Success - data in the form: "95\r"
        //                 Fail - "Error"
        public string getthresholdpause()
        {
            return send_generic_rtgom_command("getthresholdpause");
        }





        // This function returns the pointer to irradiance data value stored in the uint8_t array gdata.
        // FunctionReturns: Success - 0
        //                  Failure - 1
        // WARNING: THIS FUNCTION IS DEPRECATED - USE WITH CAUTION
        public int getlogdata(ref double[][] getlogdata_results)
        {
            if (send_rtgom_command("getlogdata") == 0)
            {
                try
                {
                    // The reply is a header of three lines (record count, log interval, sample
                    // time) followed by one "a,b" line per record. ToInt16 caps the count at
                    // 32767.
                    int records = Convert.ToInt16(receive_rtgom_response());
                    int log_interval = Convert.ToInt16(receive_rtgom_response());
                    double sample_time = Convert.ToDouble(receive_rtgom_response());
                    double[][] xy_data = new double[records][];

                    for (int i = 0; i < records; i++)
                    {
                        xy_data[i] = new double[2];

                        string[] raw_data = receive_rtgom_response().Split(',');

                        // The x value is derived as sample_time * index. For example, a sample
                        // time of 0.5 and record 4 gives 2.0.
                        xy_data[i][0] = sample_time * i;
                        // Only the second field is used, so a line without a comma throws. That
                        // makes the call return 2 and leaves the results untouched.
                        xy_data[i][1] = Convert.ToDouble(raw_data[1]);
                    }

                    getlogdata_results = xy_data;

                }
                catch
                {
                    // On a parse or read failure the caller's array is left as it was.
                    return 2;
                }
            }
            else
            {
                return 1;
            }
            return 0;
        }


        // The following group of functions that return doubles as result_val are all
        // constructed using the get_value command.  We did this so we can 
        // be efficient with the description of getting a value from teh meter
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int get_value(string cmd_str, ref double result_val)
        {
            string response = send_generic_rtgom_command(cmd_str);

            if (response.Contains("Error"))
            {
                return 1;   // Fail
            }
            else
            {
                // This is set only after an "Error" check passes, so on a transport failure
                // result_val keeps the caller's value.
                result_val = 0.0;
                try
                {
                    // The parse uses the current culture's decimal separator.
                    result_val = Convert.ToDouble(response);
                }
                catch
                {
                    return 1;   // Fail
                }
            }
            return 0;         // Pass
        }
        // This function returns the current string from the device with the foramt
        //      get_current DBL1
        // Where DBL1 is the current in Amps
        //
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int getcurrent(ref double return_val)
        {
            return get_value("gc", ref return_val);
        }

        // This function returns the current light level at the current time stamp from the meter.
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int getlightlevel(ref double return_val)
        {
            return get_value("gi", ref return_val);
        }



        // This function returns the current accumulated optical density from the meter.
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int getod(ref double return_val)
        {
            return get_value("getod", ref return_val);
        }




        // This function returns the current transmission value from the meter.
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int gettrans(ref double return_val)
        {
            return get_value("gettrans", ref return_val);
        }





        // This function returns the peak irradiance level stored in the meter with a timestamp.
        // The peak is reset upon powerup.
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int getpeak(ref double return_val)
        {
            return get_value("getpeak", ref return_val);
        }






        // This function returns the integrated irradiance level.
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int getintegrate(ref double return_val)
        {
            return get_value("getintegrate", ref return_val);
        }






        // This function returns the ambient temperature from the meter, when one is configured.
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int getambienttemp(ref double return_val)
        {
            return get_value("getambienttemp", ref return_val);

        }






        // This function returns the temperature of the junction as detected on the main processor microcontroller..
        // FunctionReturns: Success - 0, with result_double containing the return from the meter
        //                  Failure - 1
        public int gettemp(ref double return_val)
        {
            return get_value("gettemp", ref return_val);
        }

        // This function returns the number of addon modules attached to the meter.  The first module
        // has the ID of 1, and the max number of addons is 64.
        // FunctionReturn: Success - <uint>, 1 based indexing of the addons with the count of attached
        //                 Failure - 0
        public int getnumaddons()
        {
            double result_val = 0;

            // A failure and a meter reporting no addons both come back as 0.
            if (get_value("getnumaddons", ref result_val) == 0)
            {
                // Return value precedence is value from meter, or None (0)
                return (int)result_val;
            }
            else
            {
                return 0;
            }

        }




        // Case insensitive search for "none" in responses
        private static bool ContainsNone(string s)
        {
            // ToLower uses the current culture.
            return s.ToLower().Contains("none");
        }

        // This function clears the stored DeviceID's in the meter
        // FunctionReturns: Success - "ACK"
        //                  Fail - "Error"
        public string cleardeviceids()
        {
            return send_generic_rtgom_command("cleardeviceids");
        }

        // This function loads a list of DeviceIDs onto the meter's
        // non-volatile flash memory
        // FunctionReturns: Success - 0
        //                  Fail - 1
        public int setdeviceids(List<string> dev_ids, bool store_in_flash)
        {
            // More than 20 IDs is rejected before anything is sent.
            if (dev_ids.Count > 20)
            {
                return 1;
            }

            // Create our prefix command
            string cmd = "setdeviceidtemp ";

            // The "temp" form is the default, and flash storage is chosen only by the flag.
            if (store_in_flash == true)
            {
                cmd = "setdeviceid ";
            }

            // Loop through the device IDs, contiguously starting from 1
            for (int i = 0; i < dev_ids.Count; ++i)
            {
                // An empty entry is skipped but still uses up its slot number. For example, ["a",
                // "", "c"] writes slots 1 and 3.
                if (dev_ids[i] != "")
                {
                    string response = send_generic_rtgom_command(cmd + (i + 1).ToString() + " " + dev_ids[i]);
                    // The exact reply "0\r" is required, including the "\r" that ReadLine leaves
                    // behind. The first other reply stops the loop with 2, and any slots already
                    // written stay written.
                    if (response != "0\r")
                    {
                        return 2;
                    }
                }
            }

            return 0;
        }





        // This function sets the low threshold in irradiance units.  It's used in conjunction with the "Agent7"
        // style of cleaning cadence firmware.  The command is parsed by using the SSCANF command, so that a 
        // decimal number is expected.
        // FunctionReturns: Success - "OK"
        //                  Fail - "Error"
        // NOTE: Not fully implemented, not all firmware revisions support this command
        public string setirrthresholdlow(string irr_low_str)
        {
            return send_generic_rtgom_command("setirrthresholdlow " + irr_low_str);
        }




        // This function sets the power off timer.  This is used in conjunction with the "Agent7"
        // style of cleaning cadence firmware.  The command is parsed by using the SSCANF command, so that a 
        // decimal number is expected.
        // FunctionReturns: Success - "OK"
        //                  Fail - "Error"
        // NOTE: Not fully implemented, not all firmware revisions support this command
        public string setpowerofftimer(string power_off_mins)
        {
            return send_generic_rtgom_command("setpowerofftimer " + power_off_mins);
        }

        // This function sets the threshold pause.  It's used in conjunction with the "Agent7"
        // style of cleaning cadence firmware.  The command is parsed by using the SSCANF command, so that a 
        // decimal number is expected.
        // FunctionReturns: Success - "OK"
        //                  Fail - "Error"
        // NOTE: Not fully implemented, not all firmware revisions support this command
        public string setthresholdpause(string threshold_pause_secs)
        {
            return send_generic_rtgom_command("setthresholdpause " + threshold_pause_secs);
        }




        // This function returns the pointer to irradiance data value stored in the uint8_t array gdata.
        // FunctionReturns: Success - data stored in user instantiated arrays
        //                  Failure - 1: No response from meter, 2: Timeout error): data arrays are empty
        public int getrawdata(ref List<double> x_data, ref List<double> y_data)
        {
            // The data is collected into locals so the caller's lists change only after a complete
            // read ending in "END\r".
            List<double> x = new List<double>();
            List<double> y = new List<double>();

            if (send_rtgom_command("getrawdata") == 0)
            {
                string raw_data = null;
                bool eof = false;

                while (eof == false)
                {
                    raw_data = receive_rtgom_response();
                    // A value containing "inf" aborts the whole read with 1, and the caller's
                    // lists stay unchanged.
                    if ((raw_data.Contains("Error"))||(raw_data.Contains("-999"))||(raw_data.ToLower().Contains("inf")))
                    {
                        return 1;
                    }
                    else if (raw_data == "END\r")
                    {
                        eof = true;
                    }
                    else
                    {
                        try
                        {
                            // Lines that don't parse as "x,y" are dropped silently, so x and y
                            // stay the same length.
                            string[] xy = raw_data.Split(',');
                            double x_val = Convert.ToDouble(xy[0]);
                            double y_val = Convert.ToDouble(xy[1]);
                            x.Add(x_val);
                            y.Add(y_val);
                        }
                        catch
                        {
                        }   // Do nothing if there's an issue here, becasue 
                            // the data appears to have gotten back to the meter 
                            // so just ignore this additional exception.
                    }

                }
                x_data = x;
                y_data = y;
            }
            else
            {
                return 2;
            }

            return 0;
        }

        // This function seterasedata() erases the log data in the RTG-OM log file.
        // It must be done at the time of installation and not in the middle of the day
        // in order to preserve the data where it's been collected.
        //
        // Note, there must be a minumum of 5 baselines loaded onto the RTG-OM for the 
        // log file to be erased.  The function getbaselines() is used for this on the
        // main program.  Meters with less than 5 baselines will reject the erasedata
        // function until this is done.
        public string seterasedata(string erase_timing)
        {
            return send_generic_rtgom_command("seterasedata " + erase_timing);

        }



        // This function returns sucess or fail of erasing the baselines from 
        // the RTG-OM.  
        public int erasebaselines(string device_id)
        {
            // The meter's reply is read here, so it is not left for the next read; 1 when the
            // command could not be sent or no reply came.
            if (send_rtgom_command("erasebaselines " + device_id) != 0)
            {
                return 1;
            }
            return (receive_rtgom_response().Contains("Error") ? 1 : 0);
        }


        // This function returns the complete list of baselines currently stored in the RTG-OM.
        // FunctionReturns: Success - 0, with the list of baselines
        //                  Fail - 1: No response from meter,
        //                         2: Timeout error):
        public int getbaselines(string dev_id, ref List<string> baseline_data)
        {
            List<string> baselines = new List<string>();

            if (send_rtgom_command("getbaselines " + dev_id) == 0)
            {
                string baseline_line = null;
                bool eof = false;

                while (eof == false)
                {
                    // This reads until an exact "END\r". Each stored line keeps its trailing "\r".
                    baseline_line = receive_rtgom_response();

                    if ((baseline_line.Contains("Error")) || (baseline_line.Contains("-999")))
                    {
                        return 1;
                    }
                    else if (baseline_line == "END\r")
                    {
                        eof = true;
                    }
                    else
                    {
                        try
                        {
                            baselines.Add(baseline_line);
                        }
                        catch
                        {
                        }   // Do nothing if there's an issue here, becasue 
                            // the data appears to have gotten back to the meter 
                            // so just ignore this additional exception.
                    }
                }

                baseline_data = baselines;      // Only update this here in case we got an error or exception
            }
            else
            {
                return 2;
            }

            return 0;
        }


    }
}
