namespace Apollo
{
    /// <summary>
    /// Switches the visible (QTH) lamp through a relay on a serial port, found by a scan at
    /// 19200 baud. When no relay is found every call does nothing.
    /// </summary>
    class power_relay
    {
        private RTG_Serial_Transport relay_port;

        //------------------------------------------------------------------------
        public void open_relay_port()
        {
            relay_port = new RTG_Serial_Transport(-1, 19200, true);
            if (relay_port.get_class_port_id() == "None")
            {
                relay_port = null;
                return;
            }
            relay_port.config_and_open_rtgom_port(relay_port.get_class_port_id(), 19200);
        }
        //------------------------------------------------------------------------
        public void enable_power()
        {
            if (relay_port != null)
            {
                relay_port.send_text("relay on 0");
            }
        }
        //------------------------------------------------------------------------
        public void disable_power()
        {
            if (relay_port != null)
            {
                relay_port.send_text("relay off 0");
            }
        }
        //------------------------------------------------------------------------
        public void close_relay_port()
        {
            if (relay_port != null)
            {
                relay_port.close_serial_port();
            }
        }
    }
}
