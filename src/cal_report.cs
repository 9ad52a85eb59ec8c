/*
 * Assembles a fixed-width text calibration report in report_string and writes it to a file named
 * after the serial number and a timestamp. write_report reads temperature and humidity from an
 * iris object, gets the irradiance range from core_class, and appends the sections in order. The
 * helpers for standards, light source and uncertainty add content only for source_id "222nm" or
 * "254nm". It returns 0 when the file is written and 1 when writing fails; sensor failures only
 * drop the environment lines.
 */
using System;
using System.IO;

namespace Apollo
{
    class cal_report
    {
        /// <summary>
        /// Every section is appended here, so the helper calls in write_report must stay in the
        /// order the sections should appear.
        /// </summary>
        private string report_string;

        public cal_report()
        {
        }


        /// <summary>
        /// serial_number plus the timestamp form both the record number and the file name; model_id
        /// feeds the irradiance range; source_id selects the equipment, light source and
        /// uncertainty text; cal_irr is printed as the applied irradiance.
        /// </summary>
        public int write_report(string serial_number, string model_id, double cal_factor, string source_id, string test_id, double cal_irr)
        {
            DateTime date_time = DateTime.Now;

            iris iris = new iris();
            double temperature = -1;    // value illegal
            double humidity = -1;       // value illegal

            // getdata runs before the two getters; any exception is swallowed so the report is
            // still written, and the values then stay at -1.
            try
            {
                iris.getdata();
                temperature = iris.get_temperature("C"); // C or F

                humidity = iris.get_rh();
            }
            catch
            {
            }

            report_string += "********************************CALIBRATION REPORT********************************\r\n";
            report_string += "\r\n";
            report_string += "\r\n";
            report_string += "CALIBRATION SUMMARY\r\n";
            report_string += "----------------------------------------------------------------------------------\r\n";
            report_string += "\r\n";
            // Each row pads the label on the right to 40 characters and the value on the left to
            // 42, giving 82 characters; longer text is not cut off. The month abbreviation follows
            // the current culture.
            report_string += string.Format("{0,-40}{1,42}\r\n", "CALIBRATION_DATE:", date_time.ToString("dd-MMM-yyyy"));
            report_string += "\r\n";
            // The "HH" format is a 24-hour clock, so a morning and an evening run in the same
            // minute give different record numbers and file names.
            report_string += string.Format("{0,-40}{1,42}\r\n", "RECORD NUMBER:", serial_number + date_time.ToString("yyyyMMddHHmmss"));
            report_string += "\r\n";
            report_string += string.Format("{0,-40}{1,42}\r\n", "CALIBRATION ORGAINIZATION:", "SAMPLE OPTICS CO");
            // These continuation lines use an empty label so their text lines up in the value
            // column.
            report_string += string.Format("{0,-40}{1,42}\r\n", "", "100 EXAMPLE ROAD");
            report_string += string.Format("{0,-40}{1,42}\r\n", "", "SUITE 1");
            report_string += string.Format("{0,-40}{1,42}\r\n", "", "ANYTOWN, ST 00000");
            report_string += "\r\n";
            report_string += string.Format("{0,-40}{1,42}\r\n", "INSTRUMENT MODEL:", model_id);
            report_string += "\r\n";
            report_string += string.Format("{0,-40}{1,42}\r\n", "INSTRUMENT SERIAL NUMBER:", serial_number);
            report_string += "\r\n";
            report_string += string.Format("{0,-40}{1,42}\r\n", "INSTRUMENT MANUFACTURER:", "SAMPLE OPTICS CO");
            report_string += "\r\n";
            // G4 keeps four significant digits, e.g. a factor of 0.123456 prints as 0.1235.
            report_string += string.Format("{0,-40}{1,42}\r\n", "CALIBRATION RESULTS:", (cal_factor.ToString("G4") + " AMPS*CM2/WATT"));

            report_string += "\r\n";
            core_class core_c = new core_class();
            // Both limits are computed by core_class from the model ID and this calibration
            // factor.
            double min_irradiance = core_c.get_device_min_irradiance(model_id, cal_factor);
            double max_irradiance = core_c.get_device_max_irradiance(model_id, cal_factor);

            report_string += string.Format("{0,-40}{1,42}\r\n", "MIN IRRADIANCE:", (min_irradiance.ToString("G4") + " W/CM2"));
            report_string += "\r\n";
            report_string += string.Format("{0,-40}{1,42}\r\n", "MAX IRRADIANCE:", (max_irradiance.ToString("G4") + " W/CM2"));


            report_string += "\r\n";
            report_string += "\r\n";
            report_string += "STANDARDS AND EQUIPMENT\r\n";
            report_string += "----------------------------------------------------------------------------------\r\n";
            add_standards_and_equipment(source_id);


            report_string += "\r\n";
            report_string += "\r\n";
            report_string += "CALIBRATION PROCEDURE\r\n";
            report_string += "----------------------------------------------------------------------------------\r\n";
            report_string += "\r\n";
            report_string += string.Format("{0,-40}{1,42}\r\n", "TEST PROCEDURE:", "OPTICAL AUTO TEST STATION (OATS) " + test_id);
            report_string += "\r\n";

            // Humidity stays -1 when the sensor read failed, so this test leaves out both humidity
            // and temperature; temperature is never printed on its own.
            if (humidity > 0)
            { // no RH sensor in station
                // F1 prints one decimal, e.g. 45.26 becomes 45.3.
                report_string += string.Format("{0,-40}{1,42}\r\n", "RELATIVE HUMIDITY:", humidity.ToString("F1"));
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "TEMPERATURE (C):", temperature.ToString("F1"));
                report_string += "\r\n";
            }

            add_light_source_detail(source_id);
            report_string += "\r\n";
            report_string += string.Format("{0,-40}{1,42}\r\n", "IRRADIANCE LEVEL APPLIED:", (cal_irr.ToString("G4") + " W/CM2"));


            report_string += "\r\n";
            report_string += "\r\n";
            report_string += "MEASUREMENT UNCERTAINTY\r\n";
            report_string += "----------------------------------------------------------------------------------\r\n";
            add_measurement_uncertainty(source_id);

            report_string += "\r\n";
            report_string += "\r\n";

            report_string += "DISCLAIMER\r\n";
            report_string += "----------------------------------------------------------------------------------\r\n";
            report_string += "CALIBRATION AND TRACEABILITY DOES NOT SIGNIFY OR GUARANTEE FITNESS FOR PURPOSE AS \r\n";
            report_string += "THIS TYPICALLY REQUIRES THAT THE UNCERTAINTY ASSOCIATED WITH A MEASURED VALUE OR \r\n";
            report_string += "CALIBRATION BE SUFFICIENTLY SMALL TO SATISFY A PARTICULAR MEASUREMENT NEED.\r\n";

            // The name is built from the same date_time as the RECORD NUMBER line, so the two
            // match exactly; no extension is added.
            return send_report_to_file(serial_number + date_time.ToString("yyyyMMddHHmmss"));

        }

        /// <summary>
        /// Creates the report directory if needed and overwrites any file of the same name; any
        /// exception, such as an unavailable drive, returns 1.
        /// </summary>
        private int send_report_to_file(string report_fn)
        {
            try
            {
                string report_dir = "H:\\My Drive\\CalCerts";
                if (!Directory.Exists(report_dir))
                {
                    Directory.CreateDirectory(report_dir);
                }
                StreamWriter sw = new StreamWriter(Path.Combine(report_dir, report_fn), false);
                sw.Write(report_string);
                sw.Close();
            }
            catch
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Uncertainty lines exist only for the two source IDs; any other ID leaves this section
        /// with just its heading.
        /// </summary>
        private void add_measurement_uncertainty(string source_id)
        {
            if (source_id == "222nm")
            {
                // extended uncertainties (k=2)
                report_string += "\r\n";
                // These figures are fixed text per source and are not computed from this run.
                report_string += string.Format("{0,-40}{1,42}\r\n", "TRANSFER UNCERTAINTY:", "+/-  4.4%");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "STANDARD AND EQUIPMENT UNCERTAINTY:", "+/- 21.0%");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "NIST UNCERTAINTY:", "+/-  5.0%");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "COMBINED UNCERTAINTY:", "+/-  22.1%");
            }
            if (source_id == "254nm")
            {
                // extended uncertainties (k=2)
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "TRANSFER UNCERTAINTY:", "+/- 4.4%");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "STANDARD AND EQUIPMENT UNCERTAINTY:", "+/- 6.5%");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "NIST UNCERTAINTY:", "+/- 2.4%");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "COMBINED UNCERTAINTY:", "+/-  8.2%");
            }
        }

        /// <summary>
        /// The two branches differ only in the certificate reference line; other source IDs add
        /// nothing under the heading.
        /// </summary>
        private void add_standards_and_equipment(string source_id)
        {
            if (source_id == "222nm")
            {// NIST-calibrated detector
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "MANUFACTURER:", "INTERNATIONAL LIGHT TECHNOLOGIES, INC.");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "NIST-TRACEABLE DETECTOR:", "SED240 #11442");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "ADDITIONAL OPTICS:", "INPUT OPTIC W #16684");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "DETECTOR CAL DATE:", "17 JAN 2022");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "DETECTOR CAL DUE DATE:", "17 JAN 2023");
                report_string += "\r\n";
                report_string += "NIST CALIBRATION CERTIFICATE ON FILE:\r\n";
                report_string += "https://calibration.example/certs/CAL-CERT-220NM-17-01-2022.jpg \r\n";
            }

            if (source_id == "254nm")
            {// NIST-calibrated detector
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "MANUFACTURER:", "INTERNATIONAL LIGHT TECHNOLOGIES, INC.");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "NIST-TRACEABLE DETECTOR:", "SED240 #11442");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "ADDITIONAL OPTICS:", "INPUT OPTIC W #16684");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "DETECTOR CAL DATE:", "17 JAN 2022");
                report_string += "\r\n";
                report_string += string.Format("{0,-40}{1,42}\r\n", "DETECTOR CAL DUE DATE:", "17 JAN 2023");
                report_string += "\r\n";
                report_string += "NIST CALIBRATION CERTIFICATE ON FILE:\r\n";
                report_string += "https://calibration.example/certs/CAL-CERT-254NM-17-01-2022.jpg \r\n";
            }
        }

        /// <summary>
        /// Adds one line naming the source for the two known IDs; for any other ID nothing is
        /// added.
        /// </summary>
        private void add_light_source_detail(string source_id)
        {
            if (source_id == "222nm")
            {
                report_string += string.Format("{0,-40}{1,42}\r\n", "LIGHT SOURCE:", "CARE222");
            }
            if (source_id == "254nm")
            {
                report_string += string.Format("{0,-40}{1,42}\r\n", "LIGHT SOURCE:", "95-0252-01 254NM");
            }
        }
    }
}
