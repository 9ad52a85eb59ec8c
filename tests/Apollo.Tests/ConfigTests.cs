/*
 * Round-trips the settings file and the device-ID file through config, which reads and writes
 * values held in a globals_class made by TestHome. Each test writes the values, clobbers them in
 * memory, reads them back and compares. The tests also cover the 1 returned when a file is
 * missing.
 */
using System.IO;
using Xunit;

namespace Apollo.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// config takes its globals through the g field, which must be set before any read or
        /// write.
        /// </summary>
        private static config make_config(globals_class g)
        {
            config cfg = new config();
            cfg.g = g;
            return cfg;
        }

        [Fact]
        public void configuration_file_round_trip()
        {
            globals_class g = TestHome.make_globals();
            config cfg = make_config(g);
            g.set_irr_threshold_low("8.5");
            g.set_dev_ids_tb_contents("1001\r\n1002");

            Assert.Equal(0, cfg.write_software_configuration());
            g.set_irr_threshold_low("");
            g.set_dev_ids_tb_contents("9999\r\n");
            Assert.Equal(0, cfg.read_software_configuration());

            Assert.Equal("8.5", g.get_irr_threshold_low());
            // Loaded IDs come back with every line ended by CRLF, the last one included.
            Assert.Equal("1001\r\n1002\r\n", g.get_dev_ids_tb_contents());

            // saved again as loaded, newline-terminated: no blank IDs come back
            Assert.Equal(0, cfg.write_software_configuration());
            Assert.Equal(0, cfg.read_software_configuration());
            Assert.Equal("1001\r\n1002\r\n", g.get_dev_ids_tb_contents());
        }

        [Fact]
        public void device_id_file_round_trip()
        {
            globals_class g = TestHome.make_globals();
            config cfg = make_config(g);
            // A blank middle line survives both ways: it is written as an empty line and read back
            // as an empty CRLF line.
            g.set_dev_ids_tb_contents("1001\r\n\r\n1003\r\n");

            Assert.Equal(0, cfg.write_device_ids_to_file());
            Assert.Equal(new[] { "1001", "", "1003" }, File.ReadAllLines(TestHome.inventory_file(g, "ILT800_device_ids.txt")));
            g.set_dev_ids_tb_contents(null);
            Assert.Equal(0, cfg.read_device_ids_from_file());

            Assert.Equal("1001\r\n\r\n1003\r\n", g.get_dev_ids_tb_contents());
        }

        [Fact]
        public void missing_files_report_1()
        {
            globals_class g = TestHome.make_globals();
            config cfg = make_config(g);

            g.set_dev_ids_tb_contents("1001\r\n");
            Assert.Equal(1, cfg.read_device_ids_from_file());
            Assert.Equal("1001\r\n", g.get_dev_ids_tb_contents());     // kept

            // Relies on make_globals giving a home where neither file exists yet.
            Assert.Equal(1, cfg.read_software_configuration());
            Assert.Null(g.get_dev_ids_tb_contents());                  // cleared first
        }
    }
}
