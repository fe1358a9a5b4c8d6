/*
 * Reads one comma-separated status line from the ECU over a serial port and copies its fields into
 * a ZenrovexAllDataDto. ReadEcuLine opens the port named in Program.Config on every call, drops
 * bytes up to the first carriage return, then collects bytes until the next one. GetZenrovexData
 * parses that line by field position. It sets only fields that are present and parse, and it
 * records failures on the dto instead of throwing.
 */
using App.Dto;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace App.Services
{
    internal class DeviceEcuService
    {
        private static readonly ILog _log = LogManager.GetLogger("DeviceEcuService");

        /// <summary>
        /// Shared by every ReadEcuLine call, so only one thread at a time opens and reads the
        /// serial port.
        /// </summary>
        private static readonly object _locker = new object();

        //e_fan1_speed,
        //e_fan1_target,
        //e_fan2_speed,
        //e_fan2_target,
        //e_fan3_speed,
        //e_fan3_target,
        //e_fan4_speed,
        //e_fan4_target,
        //e_internal_temp,
        //e_intake_temp,
        //e_air_filters,
        //e_enclosure_status,
        //e_heater_status
        //e_temp_protection
        //e_uptime

        public static void GetZenrovexData(ZenrovexAllDataDto dto)
        {
            // Each index is checked against the array length, so a short line leaves the later dto
            // fields unchanged, and a value that fails to parse is skipped without any error.
            try
            {
                var line = ReadEcuLine();
                _log.Info($"ReadEcuLine: [{line}]");

                /* eg.   0,    2300,   0,    2300,   5,    2200,   0,    0,      25.4,    25.8,   normal, closed, 0010_0000, 7249s */
                string[] parts = line.Split(",");

                // With the sample line, parts[1] is " 2300", which is trimmed to "2300", so
                // EFan1Target becomes 2300.
                if (parts.Length > 0 && int.TryParse(parts[0].Trim(), out int i)) dto.EFan1Speed = i;
                if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out i)) dto.EFan1Target = i;
                if (parts.Length > 2 && int.TryParse(parts[2].Trim(), out i)) dto.EFan2Speed = i;
                if (parts.Length > 3 && int.TryParse(parts[3].Trim(), out i)) dto.EFan2Target = i;
                if (parts.Length > 4 && int.TryParse(parts[4].Trim(), out i)) dto.EFan3Speed = i;
                if (parts.Length > 5 && int.TryParse(parts[5].Trim(), out i)) dto.EFan3Target = i;
                if (parts.Length > 6 && int.TryParse(parts[6].Trim(), out i)) dto.EFan4Speed = i;
                if (parts.Length > 7 && int.TryParse(parts[7].Trim(), out i)) dto.EFan4Target = i;

                // The invariant culture makes "25.4" parse as 25.4 on any machine locale,
                // including locales that use a comma as the decimal separator.
                if (parts.Length > 8 && double.TryParse(parts[8].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)) dto.EInternalTemp = d;
                if (parts.Length > 9 && double.TryParse(parts[9].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) dto.EIntakeTemp = d;

                if (parts.Length > 10) dto.EAirFilters = parts[10].Trim();

                if (parts.Length > 11) dto.EEnclosureStatus = parts[11].Trim();

                if (parts.Length > 12)
                {
                    var s = parts[12].Trim();

                    // Positions 1 and 3 are read below, so at least four characters are needed; a
                    // shorter value adds an error and leaves both status fields unchanged.
                    if (s.Length < 4)
                    {
                        dto.AddError($"Ecu - e_heater_status and e_temp_protection not set, field (index 12) value [{s}] length < 4");
                    }
                    else
                    {
                        /* eg. '0010_0000' */
                        if (s[1] == '_') dto.ETempProtection = "NORMAL";
                        else if (s[1] == '2') dto.ETempProtection = "ACTIVATED";

                        // For the sample "0010_0000", s[1] and s[3] are both '0', so none of the
                        // four branches match and ETempProtection and EHaterStatus keep their
                        // previous values.
                        if (s[3] == '_') dto.EHaterStatus = "HEATER OFF";
                        else if (s[3] == '4') dto.EHaterStatus = "HEATER ON";
                    }
                }

                // Every 's' is removed before parsing, so "7249s" gives an uptime of 7249.
                if (parts.Length > 13 && int.TryParse(parts[13].Trim().Replace("s", ""), out i)) dto.EUptime = i;
            }
            catch (Exception ex)
            {
                // ReadEcuLine has already logged its ApplicationExceptions, so only other errors
                // are logged here; every error is added to the dto with an "Ecu - " prefix.
                if (!(ex is ApplicationException)) _log.Error("GetZenrovexData Ecu error: " + ex.Message, ex);
                dto.AddError("Ecu - " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the ASCII text between the first and second carriage returns read after the port
        /// opens, and throws ApplicationException on any failure.
        /// </summary>
        public static string ReadEcuLine()
        {
            lock (_locker)
            {
                var portName = Program.Config.EcuPortName;
                string line = "";
                int tryCount = 0;
                try
                {
                    if (string.IsNullOrEmpty(portName)) throw new ApplicationException("EcuPortName not configured");

                    _log.Debug($"ReadEcuLine [{portName}]");

                    // A new port is created and opened on each call, and it is disposed when the
                    // using block ends, even if a read throws.
                    using (var port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One))
                    {
                        if (Program.Config.DebugMode) _log.Debug($"ReadEcuLine [{portName}] - port created");

                        port.ReadTimeout = Program.Config.EcuReadTimeout;

                        port.Open();
                        if (Program.Config.DebugMode) _log.Debug($"ReadEcuLine [{portName}] - port opened");

                        List<byte> list = new List<byte>();
                        bool dataSectionFound = false;
                        // At most 1000 bytes are read per call, and NUL bytes and bytes before the
                        // first CR count toward that limit; if no second CR arrives within it,
                        // line stays empty.
                        while (string.IsNullOrEmpty(line) && tryCount < 1000)
                        {
                            tryCount++;

                            // Blocks for up to EcuReadTimeout milliseconds and throws
                            // TimeoutException when no byte arrives; the catch below turns that
                            // into an ApplicationException.
                            int i = port.ReadByte();
                            if (i == 0) // skip nul chars
                            {
                                _log.Debug("ReadEcuLine skipping NUL char");
                                continue;
                            }

                            // Bytes before the first CR are dropped so that the collected text
                            // starts at a line boundary rather than partway through a line.
                            if (!dataSectionFound)
                            {
                                /* skip until 13 CR */
                                if (i == 13) dataSectionFound = true;
                            }
                            else
                            {
                                if (i == 13)
                                {
                                    line = Encoding.ASCII.GetString(list.ToArray());

                                    break;
                                }


                                // Any other byte is appended, so an LF that follows a CR becomes
                                // the first character of the line; the Trim calls in
                                // GetZenrovexData remove it from the first field.
                                list.Add(Convert.ToByte(i));
                            }
                        }

                        port.Close();

                        // The line is empty here only when the 1000-byte limit ran out before a
                        // second CR arrived.
                        if (string.IsNullOrEmpty(line)) throw new ApplicationException($"Read line failed, try count {tryCount}");

                        _log.Debug($"ReadEcuLine [{portName}] success (try count {tryCount}): {line}");

                        return line;
                    }
                }
                catch (Exception ex)
                {
                    // Errors other than ApplicationException, such as a read timeout or a port
                    // that cannot be opened, are logged with their stack trace and rethrown as
                    // ApplicationException carrying only the message.
                    _log.Error($"ReadEcuLine [{portName}] error: " + ex.Message, ex is ApplicationException ? null : ex);
                    if (ex is ApplicationException) throw;
                    throw new ApplicationException(ex.Message);
                }
            }
        }
    }
}
