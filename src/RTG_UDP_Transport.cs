using System;
using System.Linq;
using System.Text;

using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;        // For pinging




namespace Apollo
{
    /// <summary>
    /// This is a UDP link to one meter. A new socket is opened for every send and every receive.
    /// </summary>
    class RTG_UDP_Transport
    {
        IPEndPoint remote_udp_ep;

        string meter_ip;
        int meter_udp_port;
        int between_packet_delay;


        public RTG_UDP_Transport(string ip_address, int udp_port, ref bool ping_pass)
        {
            // Receive replaces this endpoint with the actual sender, so the meter can reply from
            // any port.
            remote_udp_ep = new IPEndPoint(IPAddress.Parse(ip_address), 0);      // Port 0 means any port, see receive_line()
            meter_ip = ip_address;
            meter_udp_port = udp_port;
            between_packet_delay = 0;
            ping_pass = ping_successful(ip_address);
        }


        public RTG_UDP_Transport(string ip_address, int udp_port)
        {
            remote_udp_ep = new IPEndPoint(IPAddress.Parse(ip_address), 0);      // Port 0 means any port, see receive_line()
            meter_ip = ip_address;
            meter_udp_port = udp_port;
            between_packet_delay = 0;
        }



        // This function returns the string translation of IP_Address:UDP_port as a string
        public string get_class_ip_address()
        {
            return meter_ip + ":" + meter_udp_port.ToString();
        }


        // This function uses the ping to determine if successful comms can commence
        private bool ping_successful(string ip_address)
        {
            Ping ping_sender = new Ping();

            // Send throws if the host can't be resolved or pinged, and the caller turns that into
            // return code 2.
            PingReply reply = ping_sender.Send(ip_address);

            if (reply.Status == IPStatus.Success)
            {
                return true;
            }
            else
            {
                return false;
            }
        }




        // This function sets the delay between successive UDP packets being received.  It's important 
        // for cases like info, where the timing of the blasts is not under our control from teh device
        // in question.
        private void set_between_packet_delay(string command)
        {
            between_packet_delay = 0;

            // Only an exact command matches, so "getinfo" with any argument keeps 0. The value
            // stays in effect until the next send.
            if (command == "getinfo")
            {
                between_packet_delay = 300;
            }

            if (command == "help")
            {
                between_packet_delay = 50;
            }

            if (command == "getlogdata")
            {
                between_packet_delay = 50;
            }
        }






        // This function sends text over the UDP connection. 
        public int send_text(string text_out)
        {
            int result = 0;

            // Create a new UdpClient in each case, so we don't bump into any threading conflicts or exceptions during use of the TxControl
            // command. We specify a port here, not completely sure why we do it, but we right now don't know the receive port of the remote
            // host
            UdpClient udp_send_client = new UdpClient(meter_ip, 2000);
            udp_send_client.Client.SendTimeout = 500;
            try
            {
                byte[] text_out_bytes;

                // Commands longer than 2 characters are split into the first character, a 50 ms
                // gap, and then the rest plus "\r". For example, "getod" goes as "g" and then
                // "etod\r". "gi" goes as a single packet.
                if (text_out.Length > 2)
                {
                    // Send in two packets, mitigates a potential shift of uC ISR response time to handle a single
                    // out of character sent as a small packet.. We believe this to be a Microsoft OS issue, but have
                    // never figured it out better than what we ended up with.
                    text_out_bytes = Encoding.ASCII.GetBytes(text_out.Substring(0, 1));
                    udp_send_client.Send(text_out_bytes, text_out_bytes.Length);

                    System.Threading.Thread.Sleep(50);

                    text_out_bytes = Encoding.ASCII.GetBytes(text_out.Substring(1, text_out.Length - 1) + "\r");
                    udp_send_client.Send(text_out_bytes, text_out_bytes.Length);
                }
                else
                {
                    text_out_bytes = Encoding.ASCII.GetBytes(text_out + "\r");
                    udp_send_client.Send(text_out_bytes, text_out_bytes.Length);
                }
            }
            catch
            {
                result = 1;
            }

            udp_send_client.Close();

            // This is set after the send so the receive that follows uses the delay for this
            // command.
            set_between_packet_delay(text_out);     // Only do this on send, when we are initiating communcations
                                                    // via the response.  The receive just waits on UDP from the RTG
                                                    // device, and therefore stays indefinitely until packets come
                                                    // or a timeout occurs.
            return result;
        }







        // This function receives text sent back over the UDP connection.
        public string receive_line(int rcv_to_msecs)
        {
            string text_in = null;
            int num_bytes_avail = 1;


            // Create a new UdpClient in each case, so we don't bump into any threading conflicts or exceptions during use of the RxControl
            // mode.  We don't specify the remote port here, because we assume the remote device will use any port it feels to communicate with us.
            // A static remote device IP is assumed of course
            UdpClient udp_rcv_client = new UdpClient(meter_udp_port);

            // A value of 0 means wait without limit.
            udp_rcv_client.Client.ReceiveTimeout = rcv_to_msecs;

            try
            {
                byte[] received_bytes;
                text_in = "";       // Init the receive in cast we don't receive anything

                // The loop keeps reading while more datagrams are queued. The sleep gives slow
                // bursts time to land before Available is checked.
                while (num_bytes_avail > 0)
                {
                    received_bytes = udp_rcv_client.Receive(ref remote_udp_ep);
                    text_in += Encoding.ASCII.GetString(received_bytes);

                    System.Threading.Thread.Sleep(between_packet_delay);           // 0, 50 or 300 ms

                    num_bytes_avail = udp_rcv_client.Client.Available;
                }
            }
            catch
            {
                // A timeout or error after partial data throws away what was gathered and returns
                // only "Error".
                text_in = "Error";
            }
            udp_rcv_client.Close();
            // Newlines are removed so a multi-packet reply reads as one line, and a trailing "\r"
            // may remain.
            return text_in.Replace("\n", "");
        }



        // This function reads all available data in the buffer.  It's intended for use with the 
        // dump function.  Since there is no ending indicator for a single line of text, we need
        // some other way to know when to stop, and that's when the num_bytes_avail is equal to 0
        public string receive_all(int rcv_to_msecs)
        {
            string text_in = null;
            int num_bytes_avail = 1;


            // Create a new UdpClient in each case, so we don't bump into any threading conflicts or exceptions during use of the RxControl
            // mode.  We don't specify the remote port here, because we assume the remote device will use any port it feels to communicate with us.
            // A static remote device IP is assumed of course
            UdpClient udp_rcv_client = new UdpClient(meter_udp_port);

            udp_rcv_client.Client.ReceiveTimeout = rcv_to_msecs;

            try
            {
                byte[] received_bytes;
                text_in = "";       // Init the receive in cast we don't receive anything

                while (num_bytes_avail > 0)
                {
                    received_bytes = udp_rcv_client.Receive(ref remote_udp_ep);
                    text_in += Encoding.ASCII.GetString(received_bytes);

                    System.Threading.Thread.Sleep(between_packet_delay);           // 0, 50 or 300 ms

                    num_bytes_avail = udp_rcv_client.Client.Available;
                }
            }
            catch
            {
                text_in = "Error";
            }
            udp_rcv_client.Close();
            // Unlike receive_line, this keeps the newlines so multi-line dumps keep their
            // structure.
            return text_in;
        }


    }
}
