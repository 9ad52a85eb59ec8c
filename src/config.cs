using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Apollo
{
    /// <summary>
    /// Reads and writes the settings file and the device ID file, both under the Inventory
    /// sub-folder of the home directory; g must be set before any method here is called.
    /// </summary>
    class config
    {
        core_class core_c;

        public globals_class g { get; set; }
        /// <summary>
		/// Constructs a new <see cref="config"/>.
		/// </summary>
		/// <remarks>
        /// This function initializes more basic objects and data members for the class.
		/// </remarks>
        public config()
        {
            core_c = new core_class();
        }

        /// <summary>
		/// Interprets a line of text from the configuration file.
		/// </summary>
		/// <param name="cfg_line">
        /// This is a string of text essentially containing two comma separated
        /// values.
		/// </param>
		/// <remarks>
        /// <c>Datamembers:</c><see cref="config.g"/>
        ///
        /// Fields IDs have the form of descriptive text, followed by a comma,
        /// followed by a value.
        ///
        /// It is assumed there will be only one instance of each field.
        /// An exception to this rule is the device ID field, which can contain multiple device IDs.
        ///
        /// Known fields: Desc:<br></br>
        ///
        /// Irradiance Threshold Low: if logging the passive readings of various devices
        /// using the tab 'WirelessIrradiance', data will only be logged until one
        /// sensor value falls below this threshold
        ///
        /// Device ID: Sets the IDs of devices that will be logger in the tab 'WirelessIrradiance'
        /// </remarks>
        public void interpret_configuration_line(string cfg_line)
        {
            string[] c;

            // Only the text between the first and second comma is used as the value; a line with
            // no comma makes c[1] throw, which the caller's catch turns into a return of 1 and
            // stops reading the rest of the file.
            c = cfg_line.Split(',');
            if (c[0].Equals("Irradiance Threshold Low"))
            {
                g.set_irr_threshold_low(c[1]);
            }
            // Device ID is the one field that may repeat: every matching line is appended, so the
            // ID list grows in file order.
            if (c[0].Equals("Device ID")) //multiple instance of device ID reader
            {
                g.append_dev_ids_tb_contents(c[1]+"\r\n");
            }
        }

        /// <summary>
        /// Writes the configuration values of the software to the configuration file.
        /// </summary>
        /// <returns>0 flag if nothing went wrong writing the file</returns>
        /// <remarks>
        /// <c>Datamembers:</c><see cref="config.g"/>
        /// </remarks>
        public int write_software_configuration()
        {
            List<string> sa;

            try
            {
                StreamWriter st = new StreamWriter(
                core_c.get_file_name(g, "Inventory", "ILT800_config", "txt", false), false);
                // The threshold is written exactly as held in g, so a value containing a comma
                // would be cut at the first comma when read back.
                st.WriteLine("Irradiance Threshold Low," + g.get_irr_threshold_low());
                // Carriage returns are stripped so that each ID is written as it was typed; a final
                // line ending starts no further entry, while an empty line inside keeps its slot.
                sa = g.get_dev_ids_tb_contents().Replace("\r", "").Split('\n').ToList();
                if (sa[sa.Count - 1] == "") { sa.RemoveAt(sa.Count - 1); }
                for (int i = 0;i<sa.Count;i++)
                {
                    st.WriteLine("Device ID," + sa[i]);
                }
                st.Close();
            }
            catch
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Reads the configuration values of the software from the configuration file
        /// using a text reader.
        /// </summary>
        /// <returns>0 flag if nothing went wrong reading the file</returns>
        /// <remarks>
        /// <c>Datamembers:</c><see cref="config.g"/>
        /// <see cref="interpret_configuration_line"/>
        /// </remarks>
        public int read_software_configuration()
        {
            // The ID list is cleared before the file is opened, so a missing or unreadable file
            // still leaves the list empty rather than keeping old IDs.
            g.set_dev_ids_tb_contents(null);

            StreamReader st = null;
            try
            {
                st = new StreamReader(
                core_c.get_file_name(g, "Inventory", "ILT800_config", "txt", false));
                string line;
                while ((line = st.ReadLine()) != null)
                {
                    interpret_configuration_line(line);
                }
                st.Close();
                return 0;
            }
            catch
            {
                if (st != null) { st.Close(); }
                return 1;
            }
        }

        /// <summary>
        /// Reads the device IDs from file
        /// </summary>
        /// <returns>0 flag if nothing went wrong reading the file</returns>
        /// <remarks>
        /// <c>Datamembers:</c><see cref="config.g"/>
        /// <see cref="globals_class.set_dev_ids_tb_contents"/>
        /// </remarks>
        public int read_device_ids_from_file()
        {
            try
            {
                StreamReader st = new StreamReader(
                core_c.get_file_name(g, "Inventory", "ILT800_device_ids", "txt", false));

                // Unlike read_software_configuration, the list is cleared only after the file
                // opens, so a missing file keeps the current IDs.
                g.set_dev_ids_tb_contents(null);
                string line;
                while ((line = st.ReadLine()) != null)
                {
                    g.append_dev_ids_tb_contents(line+"\r\n");
                }
                st.Close();
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Writes device IDs to file.
        /// </summary>
        /// <returns>0 flag if nothing went wrong writing the file</returns>
        /// <remarks>
        /// <c>Datamembers:</c><see cref="config.g"/>
        /// </remarks>
        public int write_device_ids_to_file()
        {
            List<string> sa;

            try
            {
                StreamWriter st = new StreamWriter(
                core_c.get_file_name(g, "Inventory", "ILT800_device_ids", "txt", false), false);
                sa = g.get_dev_ids_tb_contents().Split('\n').ToList();
                if (sa[sa.Count - 1] == "") { sa.RemoveAt(sa.Count - 1); }
                for (int i = 0;i<sa.Count;i++)
                {
                    // Carriage returns are stripped so that the file gets one ID per line; a
                    // trailing newline in the contents writes no final empty line.
                    st.WriteLine(sa[i].Replace("\r",""));
                }
                st.Close();
                return 0;
            }
            catch
            {
                return 1;
            }
        }
    }
}
