/*
 * Unit checks of core_class helpers: device ranges by model, scientific notation, file naming
 * under the home directory, the wireless device list, CSV export and the cal factor log. The
 * assembly attribute turns off xUnit's parallel runs for every test class in this assembly. Tests
 * therefore run one at a time, which the bench tests sharing one sensor connection and one log
 * need.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apollo.Tests
{
    public class CoreTests
    {
        private readonly core_class core_c = new core_class();

        [Fact]
        public void model_ranges_follow_the_low_four_bits()
        {
            // Model strings are read as decimal numbers and then masked to the low four bits, so
            // 017 is 17, which becomes 1. Text that is not a number gives -1, and a masked value
            // with no range, such as 6, 7 or 15, gives -2.
            Assert.Equal(200E-12, core_c.get_device_min_current("001"));
            Assert.Equal(2E-9, core_c.get_device_min_current("018"));   // 0x12 masks to 2
            Assert.Equal(10E-12, core_c.get_device_min_current("005"));
            Assert.Equal(-1, core_c.get_device_min_current("AB"));
            Assert.Equal(-2, core_c.get_device_min_current("006"));

            // Min irradiance for 003 at cal factor 2E-12 must come to 10.0, compared to nine
            // decimals; the same -1 and -2 codes apply.
            Assert.Equal(10.0, core_c.get_device_min_irradiance("003", 2E-12), 9);
            Assert.Equal(-1, core_c.get_device_min_irradiance("x", 1E-3));
            Assert.Equal(-2, core_c.get_device_min_irradiance("015", 1E-3));

            Assert.Equal(0.5, core_c.get_device_max_irradiance("000", 1E-3), 9);
            // Model 017 masks to 1, and its max irradiance at cal factor 1E-3 is expected to be
            // 1.5/300E3/1E-3, which is 0.005.
            Assert.Equal(1.5 / 300E3 / 1E-3, core_c.get_device_max_irradiance("017", 1E-3), 12);
            Assert.Equal(-1, core_c.get_device_max_irradiance("", 1E-3));
            Assert.Equal(-2, core_c.get_device_max_irradiance("007", 1E-3));
        }

        [Fact]
        public void scientific_notation_keeps_the_requested_digits()
        {
            // The digit count is the number of places after the point, from 0 to 3, and 4 gives
            // null. The exponent is written with two digits and a minus sign only when negative,
            // so zero prints as 0.000e00.
            Assert.Equal("1e02", core_c.get_scientific_notation(123, 0));
            Assert.Equal("1.2e02", core_c.get_scientific_notation(123, 1));
            Assert.Equal("1.23e02", core_c.get_scientific_notation(123, 2));
            Assert.Equal("1.230e02", core_c.get_scientific_notation(123, 3));
            Assert.Equal("4.000e-10", core_c.get_scientific_notation(4E-10, 3));
            Assert.Equal("0.000e00", core_c.get_scientific_notation(0, 3));
            Assert.Null(core_c.get_scientific_notation(123, 4));
        }

        [Fact]
        public void file_names_lie_under_the_home_directory()
        {
            globals_class g = TestHome.make_globals();

            // With false the name is the folder plus base name and extension under the home
            // directory, and the folder is created if missing.
            string fixed_name = core_c.get_file_name(g, "Reports", "CosResp", "csv", false);
            Assert.Equal(Path.Combine(g.get_home_directory(), "Reports", "CosResp.csv"), fixed_name);
            Assert.True(Directory.Exists(Path.Combine(g.get_home_directory(), "Reports")));

            // With true a stamp follows a space: a two-digit day, a three-letter month, a
            // four-digit year and six more digits.
            string auto_name = Path.GetFileName(core_c.get_file_name(g, "Reports", "CosResp", "csv", true));
            Assert.Matches(@"^CosResp \d\d-\w{3}-\d{4} \d{6}\.csv$", auto_name);

            // A home path containing a null character gives the string Error instead of an
            // exception.
            g.set_home_directory("bad\0name");
            Assert.Equal("Error", core_c.get_file_name(g, "Reports", "CosResp", "csv", false));
        }

        [Fact]
        public void wireless_device_list_is_read_whole_or_not_at_all()
        {
            globals_class g = TestHome.make_globals();
            List<string> ips = new List<string> { "kept" };
            List<string> ports = new List<string> { "kept" };

            Assert.Equal(1, core_c.read_network_address_file(g, ref ips, ref ports));   // no file yet

            string list = core_c.get_file_name(g, "Inventory", "wireless device list", "csv", false);
            // Each line is address, comma, port. A good file replaces both lists, dropping the
            // earlier kept entries.
            File.WriteAllText(list, "10.0.0.5,5005\n10.0.0.6,5006\n");
            Assert.Equal(0, core_c.read_network_address_file(g, ref ips, ref ports));
            Assert.Equal(new[] { "10.0.0.5", "10.0.0.6" }, ips);
            Assert.Equal(new[] { "5005", "5006" }, ports);

            File.WriteAllText(list, "10.0.0.7,5007\nno comma here\n");
            // One line without a comma makes the whole read return 1 and leaves both lists as they
            // were, not partly updated.
            Assert.Equal(1, core_c.read_network_address_file(g, ref ips, ref ports));
            Assert.Equal(new[] { "10.0.0.5", "10.0.0.6" }, ips);
        }

        [Fact]
        public void tables_and_sets_become_csv()
        {
            DataTable first = new DataTable();
            first.Columns.Add("Time(s)");
            first.Columns.Add("W/cm2");
            first.Rows.Add("0", "1.5");
            first.Rows.Add("1", "2.5");
            DataTable empty = new DataTable();
            empty.Columns.Add("A");
            empty.Columns.Add("B");

            // Output is a header of column names, then one comma-joined line per row, each ended
            // by \n; a table with no rows gives only its header. dataset_to_CSV joins the tables
            // back to back with no blank line between them.
            Assert.Equal("Time(s),W/cm2\n0,1.5\n1,2.5\n", core_c.datatable_to_CSV(first));
            Assert.Equal("A,B\n", core_c.datatable_to_CSV(empty));

            DataSet ds = new DataSet();
            ds.Tables.Add(first);
            ds.Tables.Add(empty);
            Assert.Equal("Time(s),W/cm2\n0,1.5\n1,2.5\nA,B\n", core_c.dataset_to_CSV(ds));
        }

        [Fact]
        public void cal_factor_log_writes_its_header_once()
        {
            globals_class g = TestHome.make_globals();

            // The sixth argument lands in the CalIrradiance column and the seventh in
            // CalFactorValue, as the expected row endings show.
            core_c.record_cal_factor_change(g, "Inventory", "apollo_cals", "csv", "AP1", "1E-04", "0.001", "254nm");
            core_c.record_cal_factor_change(g, "Inventory", "apollo_cals", "csv", "AP2", "2E-04", "0.002", "222nm");

            string[] lines = File.ReadAllLines(TestHome.inventory_file(g, "apollo_cals.csv"));
            // Only the first call writes the header, so two calls give three lines; the count
            // needs a fresh home from make_globals.
            Assert.Equal(3, lines.Length);
            Assert.Equal("Date,SerialNumber,CalFactorValue,CalIrradiance,CalSource", lines[0]);
            Assert.EndsWith(",AP1,0.001,1E-04,254nm", lines[1]);
            Assert.EndsWith(",AP2,0.002,2E-04,222nm", lines[2]);
        }
    }
}
