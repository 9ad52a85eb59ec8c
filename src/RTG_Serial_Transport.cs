using System;
using System.Linq;
using System.Windows.Forms;

using System.IO.Ports;



// Notes about opening serial ports:  We use the SerialPort.GetPortNames() function.  It returns the following (strings):
//          Windows 7: any COM ports and NO Virtual COM ports
//          Windows 8: attached COM ports, Beltavik-1234 ( where 1234 refers to the abridged mac address), and RN4020-1234 (where 1234 refers to the last four numbers of the MAC address)

//          Example Windows 7 string for API controlled BT device:  RN4020-6084
//          Example Windows 8 string for API controlled BT device:   COM34, Beltavik-F320, RN4020-F320

namespace Apollo
{
    /// <summary>
    /// This is a serial link to one meter. The port is found by probing every port during
    /// construction, and opened later by config_and_open_rtgom_port.
    /// </summary>
    class RTG_Serial_Transport
    {
        // Module class variables
        private string class_port_id;
        private int class_com_port_number;

        /// <summary>
        /// This port is used for all traffic after the scan. The probe uses its own temporary
        /// SerialPort.
        /// </summary>
        private SerialPort serial_port = new SerialPort();

        private int last_found_com_port;


        // Constructor function
        public RTG_Serial_Transport(int starting_com_port, int baud_rate, bool scan)
        {
            last_found_com_port = 0;        // RTG-OM Meters can't use COM0, because they start on COM5.  COM1, COM2,.. to COM10 ususally support mice and other devices


            // The scan result is the only thing the constructor sets from the arguments.
            class_port_id = find_next_rtgom_2(baud_rate);    // Be careful here, we alwasy search through ALL ports no matter what baud rate.
        }




        // This function returns the class variable class_port_id. It contains the 
        // string COMx.
        public string get_class_port_id()
        {
            return class_port_id;
        }

        // This function returns the class variable class_com_port_id. It contains an
        // integey indicating the Host COM port (1,2,..,x)   
        public int get_class_com_port_number()
        {
            return class_com_port_number;
        }


        // NO BT DEVICE FIND ON A WINDOWS 7 PC, BECAUSE NO VIRTUAL COM PORT
        // FunctionReturns: Success - the name of the serial port supporting a meter
        //                  Fail - "None", no valid serial port found
        private string find_next_rtgom_2(int baud_rate)
        {
            string[] port_names;

            // Port names can include virtual Bluetooth entries as well as COM ports.
            port_names = SerialPort.GetPortNames();     // Returns valid USB/BT serial ports, plus Virtual BT ports

            foreach (string com_port_name in port_names)
            {
                // Each port gets up to two probes, because a meter may miss the first one. The
                // first port that answers wins, so with two meters attached the earlier name in
                // the list is chosen.
                for (int i = 0; i < 2; i++)
                {
                    if (look_for_rtgom_2(com_port_name, baud_rate))
                    {
                        // Determine the host port number of the suppotrted device
                        return com_port_name;
                    }
                }
            }

            return "None";
        }


        // This function opens the supplied serial port and command look for a supported RTG-OM device
        // FunctionReturns: True is supplied port supports an RTG-OM device, else False if it doesn't support
        private bool look_for_rtgom_2(string com_port_name, int baud_rate)
        {
            SerialPort serial_port_find = new SerialPort();

            int cfg_baud_rate = baud_rate;
            int cfg_data_bits = 8;
            Handshake cfg_handshake = Handshake.None;
            Parity cfg_parity = Parity.None;
            string cfg_port_name = com_port_name;
            StopBits cfg_stop_bits = StopBits.One;
            string cfg_new_line = "\n";


            // Configure and open the port
            try
            {
                // First configure the port
                serial_port_find.BaudRate = cfg_baud_rate;
                serial_port_find.DataBits = cfg_data_bits;
                serial_port_find.Handshake = cfg_handshake;
                serial_port_find.Parity = cfg_parity;
                serial_port_find.PortName = cfg_port_name;
                serial_port_find.StopBits = cfg_stop_bits;
                serial_port_find.NewLine = cfg_new_line;
                serial_port_find.ReadTimeout = 1000;       // Note, we set a very short timeout here because many serial ports appear on the
                                                            // PC, and if we use a large value of the timeout, we wait a long time because we 
                                                            // need to wait multiple timeout expirations
                serial_port_find.WriteTimeout = 1000;

                // Attempt to open the port
                serial_port_find.Open();
            }
            catch
            {
                return false;
            }




            // Send out a command to see if a supported meter is out there
            try
            {
                // Stale bytes are cleared so the line read next is the reply to this probe.
                serial_port_find.DiscardOutBuffer();
                serial_port_find.DiscardInBuffer();
                // The probe uses the same terminator rule as send_text: "\r" at 115200 and "\n"
                // otherwise.
                if (baud_rate == 115200)
                {
                    serial_port_find.Write("badcmd\r");
                }
                else
                {
                    serial_port_find.Write("badcmd\n");
                }
            }
            catch
            {
                serial_port_find.Close();
                return false;
            }




            // Get the reply to the badcmd to determine if an RTG-OM device exists on the supplied port.  In this case
            // we look for the BADCMD error return code.
            string reply;
            try
            {
                // With NewLine "\n", this blocks until "\n" arrives or the 1000 ms timeout
                // expires.
                reply = serial_port_find.ReadLine();
            }
            catch
            {
                serial_port_find.Close();
                return false;
            }



            // Evaluate the repsonse to badcmd for the response we configure into the firmware for a BADCMD issue
            if ((reply.Contains("999") || reply.Contains("-500")) || (reply.Contains("-998") || reply.Contains("-1")) || (reply.Contains("unknown")))
            {
                serial_port_find.Close();
                return true;
            }
            else
            {
                serial_port_find.Close();
                return false;
            }
        }




        // This function opens and configures the supplied serial port.  It opens the indicated port, but only after the port is found to be attached
        // to a valid RTG-OM meter
        public int config_and_open_rtgom_port(string port_id, int baud_rate)
        {

            int cfg_baud_rate = baud_rate;
            int cfg_data_bits = 8;
            Handshake cfg_handshake = Handshake.None;
            Parity cfg_parity = Parity.None;
            string cfg_port_name = port_id;
            StopBits cfg_stop_bits = StopBits.One;
            string cfg_new_line = "\n";


            // Configure and open the port
            try
            {
                // First configure the port
                serial_port.BaudRate = cfg_baud_rate;
                serial_port.DataBits = cfg_data_bits;
                serial_port.Handshake = cfg_handshake;
                serial_port.Parity = cfg_parity;
                serial_port.PortName = cfg_port_name;
                serial_port.StopBits = cfg_stop_bits;
                serial_port.NewLine = cfg_new_line;

                // The timout variable is affected by transport type, and the quantity of data coming from the meter.  USB is 9600, and Legacy USB (0x0F63) is 57600
                switch (baud_rate)
                {
                    case 9600:          // Standard speed for the RTG-OM-XX USB devices
                        serial_port.ReadTimeout = 2000;
                        serial_port.WriteTimeout = 1000;
                        break;
                    case 57600:         // Standard speed for the Legacy Cypress RTG-OM-XX USB devices
                        // The legacy link is allowed 20 s per line so a file transfer isn't cut
                        // off mid-read.
                        serial_port.ReadTimeout = 20000;        // Files transfer take 20 seconds
                        serial_port.WriteTimeout = 1000;
                        break;
                    case 115200:         // Standard speed for the RTG-OM-XX Bluetooth devices
                        serial_port.ReadTimeout = 2000;
                        serial_port.WriteTimeout = 1000;
                        break;
                    default:            // General case
                        serial_port.ReadTimeout = 2000;
                        serial_port.WriteTimeout = 1000;
                        break;
                }



                // Adjust the receive buffer size for large files because we support a 64K limit, and potentially up to 128K long (gd,X1,Y2) with the second
                // set being the irradiance value as 0
                serial_port.ReadBufferSize = 300000;


                // Attempt to open the port
                serial_port.Open();
            }
            catch
            {
                return 1;           // Error
            }
 
            return 0;               // Success
        }


        // This function closes the current serial port
        public int close_serial_port()
        {
            try
            {
                serial_port.Close();
            }
            catch
            {
                return 1;
            }

            return 0;
        }






        // This funciton sends text out to the port over the serial port
        public int send_text(string text_out)
        {
            try
            {
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();

                // Characters are sent one at a time, 100 ms apart. For example, "getinfo" takes
                // about 700 ms before its terminator.
                for (int i = 0; i < text_out.Length; i++)
                {
                    serial_port.Write(text_out.Substring(i, 1));
                    System.Threading.Thread.Sleep(100);
                }

                // The terminator depends on the baud rate and must match what the probe used for
                // the same meter.
                if (serial_port.BaudRate == 115200)
                {
                    serial_port.Write("\r");
                }
                else
                {
                    serial_port.Write("\n");
                }
            }
            catch
            {
                return 1;       // Error
            }
            
            return 0;               // Success
        }

        // This function sends text out without a delay afterwards, intended to be used before a long interval of time
        public int send_text_no_delay(string text_out)
        {
            try
            {
                serial_port.DiscardOutBuffer();
                serial_port.DiscardInBuffer();

         
                // The terminator follows the same rule as send_text: "\r" at 115200, "\n" otherwise.
                serial_port.Write(text_out + ((serial_port.BaudRate == 115200) ? "\r" : "\n"));
         
            }
            catch
            {
                return 1;       // Error
            }
            
            return 0;               // Success
        }






        // This function receives text sent back over the serial port
        public string receive_line()
        {
            string line = null;

            try
            {
                // Get what the meter said to ayou, might be tht ACK, or might 
                // be a value you're looking for, etc.).  This command will wait for
                // the serial port driver to timeout, which is relatively long (2 seconds).
                //
                // The only thing that's not processed is that elapsed time.  So if you issue
                // 100 GDs over the serial port and they all return immediately, the overall
                // program wll exeperience 100 * 2 = 200 seconds of processing time waiting
                // for the timout to expire.
                line = serial_port.ReadLine();      
            }
            catch (TimeoutException)
            {
                // Failures are returned as text containing "Error" so the retry loops in
                // RTG_Interface can detect them.
                line = "Timeout Error";
            }
            catch
            {
                line = "Misc Error";
            }

            return line;
        }

        // This function receives the entire buffer remaining, for use with the dump
        // command
        public string receive_all()
        {
            string text = null;

            try
            {
                // Get text available in the buffer
                text = serial_port.ReadExisting();
            }
            catch (TimeoutException)
            {
                text = "Timeout Error";
            }
            catch
            {
                text = "Misc Error";
            }

            return text;
        }





    }
}
