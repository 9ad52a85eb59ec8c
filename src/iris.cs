using System;

namespace Apollo
{
    /// <summary>
    /// The room sensor on a serial port found by a scan at 38400 baud. getdata reads it once
    /// ("getdata", reply "deg C,%RH"); the getters give the values of that read.
    /// </summary>
    class iris
    {
        private double temperature_c;
        private double rh;

        //------------------------------------------------------------------------
        public void getdata()
        {
            RTG_Serial_Transport port = new RTG_Serial_Transport(-1, 38400, true);
            if (port.get_class_port_id() == "None")
            {
                throw new System.IO.IOException("Room sensor not found");
            }
            port.config_and_open_rtgom_port(port.get_class_port_id(), 38400);
            port.send_text("getdata");
            string reply = port.receive_line();
            port.close_serial_port();

            string[] values = reply.Split(',');
            temperature_c = Convert.ToDouble(values[0]);
            rh = Convert.ToDouble(values[1]);
        }
        //------------------------------------------------------------------------
        public double get_temperature(string units)
        {
            if (units == "F")
            {
                return (temperature_c * 9.0 / 5.0 + 32.0);
            }
            return (temperature_c);
        }
        //------------------------------------------------------------------------
        public double get_rh()
        {
            return (rh);
        }
    }
}
