/*
 * Talks to a display device over a serial port whose settings come from Program.Config. It reads
 * the device's current values into a ZenrovexAllDataDto; writes brightness, backlight, color
 * balance and gamma; switches the screen soft on or off; and runs raw or configured hex commands.
 * Each public method that talks to the device takes the shared lock, opens a fresh SerialPort,
 * usually sends the acknowledge command first, issues its commands through DisplayWrite and closes
 * the port. DisplayWrite sends hex text as bytes, expects the device to echo those bytes before
 * any reply, and retries as configured. Failures mostly become log entries, dto errors, error
 * lists or return values rather than exceptions, and two methods only update the local store and
 * then push device status.
 */
using App.Dto;
using static App.AppConfig;
using log4net;
using Newtonsoft.Json;
using System.IO.Ports;

namespace App.Services
{
    /// <summary>
    /// All members are static and share the one lock, so the class holds no per-instance state.
    /// </summary>
    internal class DisplayService
    {
        /// <summary>
        /// These are the values ReadDisplaySource writes to DSource for the three source replies it
        /// recognizes.
        /// </summary>
        public const string DisplayPortSource = "Display Port";
        public const string DisplayHdmiSource = "HDMI";
        public const string DisplayArgbSource = "ARGB";

        private static readonly ILog _log = LogManager.GetLogger("DisplayService");

        /// <summary>
        /// This object locks all display communication to the display to prevent multiple access
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// Get the data from the display device
        /// </summary>
        /// <param name="dto"></param>
        /// <exception cref="ApplicationException"></exception>
        public static void GetZenrovexData(ZenrovexAllDataDto dto)  //6 NOSONAR
        {
            // The lock is held across every attempt and every retry sleep, so other display calls
            // wait until the whole read sequence has finished.
            lock (_locker)
            {
                try
                {
                    _log.Debug($"GetZenrovexData - Display portName=[{Program.Config.DisplayPortName}], baudRate=[{Program.Config.DisplayBaudRate}], parity=[{Program.Config.DisplayParity}], dataBits=[{Program.Config.DisplayDataBits}], stopBits=[{Program.Config.DisplayStopBits}]");

                    // Attempts total 1 + DisplayGetZenrovexDataRetryCnt: with a retry count of 2,
                    // tries 1 and 2 sleep and retry on a timeout, and a timeout on try 3 throws.
                    // ReadZenrovexData either returns true or throws, so the loop ends after the
                    // first attempt that does not throw.
                    var success = false;
                    int tryCnt = 0;
                    do
                    {
                        try
                        {
                            ++tryCnt;
                            // Only a TimeoutException that escapes ReadZenrovexData is retried
                            // here; any other exception skips the remaining tries and goes
                            // straight to the outer catch.
                            success = ReadZenrovexData(dto);
                        }
                        catch (TimeoutException te)
                        {
                            _log.Warn($"GetZenrovexData - Display - Try {tryCnt} - TimeoutException: {te.Message}", te);
                            // On the last allowed try the timeout is rethrown as an
                            // ApplicationException with the try count, so the outer catch logs its
                            // message without a stack trace.
                            if (tryCnt >= 1 + Program.Config.DisplayGetZenrovexDataRetryCnt)
                            {
                                throw new ApplicationException($"{te.Message} (Try count {tryCnt})");
                            }
                            // With a sleep of 0 or less the next try starts at once.
                            if (Program.Config.DisplayGetZenrovexDataRetrySleep > 0)
                            {
                                Thread.Sleep(Program.Config.DisplayGetZenrovexDataRetrySleep);
                            }
                        }
                    }
                    while (!success && tryCnt < 1 + Program.Config.DisplayGetZenrovexDataRetryCnt);
                }
                catch (Exception ex)
                {
                    // Errors are not rethrown: ApplicationExceptions are logged by message only,
                    // others with the full exception, and the message is added to the dto, so the
                    // caller keeps any fields already filled plus an error entry.
                    _log.Error($"GetZenrovexData - Display - error: {ex.Message}", ex is ApplicationException ? null : ex);
                    dto.AddError($"Display - {ex.Message}");
                }
            }
        }

        /// <summary>
        ///    GET-ZENROVEX-DATA
        /// </summary>
        /// <param name="dto"></param>
        /// <exception cref="ApplicationException"></exception>
        private static bool ReadZenrovexData(ZenrovexAllDataDto dto)
        {
            // A new port is opened for each attempt and disposed by the using block, so a failed
            // attempt releases the port before the next try opens it again.
            using (var port = new SerialPort(Program.Config.DisplayPortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits, (StopBits)Program.Config.DisplayStopBits))
            {
                port.Handshake = Handshake.None;
                // A configured timeout of 0 keeps the SerialPort default, which is no timeout, so
                // a read then waits until bytes arrive.
                if (Program.Config.DisplayReadTimeout != 0) port.ReadTimeout = Program.Config.DisplayReadTimeout;
                if (Program.Config.DisplayWriteTimeout != 0) port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                port.Open();
                _log.Debug("Port opened");

                // DisplayWrite checks the echo of the acknowledge command; its single reply byte
                // is discarded.
                DisplayWrite(port, "c131", readBytes: 1);           // Acknowledge

                // Each two-byte reply holds two ASCII hex digits, which Result2Int parses into one
                // number; a non-hex reply throws and ends this attempt.
                var result = DisplayWrite(port, "813F", readBytes: 2);  // Get Brightness value
                dto.DBrightness = Result2Int(result);               // BRG=$R(132,133,134)
                _log.Debug($"Brightness read [{dto.DBrightness}]");

                result = DisplayWrite(port, "E03F", readBytes: 2);  // Backlight level
                dto.DBacklightLevel = Result2Int(result);           // BLG=$R(224,225,226)
                _log.Debug($"BacklightLevel read [{dto.DBacklightLevel}]");

                // The gamma reply is a single ASCII character code rather than a number.
                result = DisplayWrite(port, "9D3F", readBytes: 1); // Gamma value
                string gammaValueResult = System.Text.Encoding.ASCII.GetString(result);

                // The five codes are the same ones ApplyDisplaySettings writes; any other reply
                // leaves DGammaValue unchanged, and only the debug log shows the raw byte.
                switch (gammaValueResult)
                {
                    case "5": dto.DGammaValue = 1.8m; break;
                    case "7": dto.DGammaValue = 2.0m; break;
                    case "2": dto.DGammaValue = 2.2m; break;
                    case "A": dto.DGammaValue = 2.4m; break;
                    case "C": dto.DGammaValue = 2.6m; break;
                }
                _log.Debug($"Gamma read asci: [{gammaValueResult}], hex: [{ByteArrayToString(result)}] -> [{dto.DGammaValue}]");

                result = DisplayWrite(port, "B43F", readBytes: 2);  // RedColorBalance
                dto.DRedColorBalance = Result2Int(result);          // CBLR=$R(180,181,182)
                _log.Debug($"RedColorBalance read [{dto.DRedColorBalance}]");

                result = DisplayWrite(port, "B53F", readBytes: 2);  // GreenColorBalance
                dto.DGreenColorBalance = Result2Int(result);        // CBLG=$R(181,182,183)
                _log.Debug($"GreenColorBalance read [{dto.DGreenColorBalance}]");

                result = DisplayWrite(port, "B63F", readBytes: 2);  // BlueColorBalance
                dto.DBlueColorBalance = Result2Int(result);         // CBLB=$R(182,183,184)
                _log.Debug($"BlueColorBalance read [{dto.DBlueColorBalance}]");

                // The firmware reply is taken as exactly eight ASCII characters, with no trimming.
                result = DisplayWrite(port, "CB30", readBytes: 8);  // Firmware
                dto.DFirmware = System.Text.Encoding.ASCII.GetString(result);
                _log.Debug($"Display Firmware read [{dto.DFirmware}]");

                // The source is read on the same open port; an unknown source adds a dto error but
                // does not stop this method from returning true.
                ReadDisplaySource(port, dto);

                // The method only reaches this point after every step has succeeded; any failure
                // earlier throws out of the method instead of returning false.
                port.Close();
                return true;
            }
        }

        /// <summary>
        /// Set mainor parameters for the display device
        /// </summary>
        /// <param name="dto"></param>
        /// <returns>null or list of errors</returns>
        public static async Task<List<string>> ApplyDisplaySettings(DeviceSettingsDto dto)  //6 NOSONAR
        {
            // Errors from each stage are collected here rather than thrown, so the list comes back
            // empty when every requested change succeeded.
            List<string> errors = new();

            // Only the serial work runs under the lock; the touch screen handling and the await
            // further down run after the lock is released, since a lock block cannot contain an
            // await.
            lock (_locker)
            {
                try
                {
                    // The dto is logged with its null fields left out, so the log shows only the
                    // settings that were requested.
                    if (Program.Config.DebugMode)
                    {
                        _log.Debug($"ApplyDisplaySettings [{Program.Config.DisplayPortName}] {JsonConvert.SerializeObject(dto, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })}");
                    }

                    using (var port = new SerialPort(Program.Config.DisplayPortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits, (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0) port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        if (Program.Config.DisplayWriteTimeout != 0) port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        DisplayWrite(port, "c131", readBytes: 1);                 // Acknowledge
                        DisplayWrite(port, "E730", readBytes: 1);                 // Set LCD in programming mode - without this command the E0 not working

                        // Read current backlight level if need
                        int? backlightLevel = LocalStoreService.GetLoacalStore().BacklightLevel;
                        // The level before this call decides further down whether the screen must
                        // be switched soft on or off. It comes from the local store, or from the
                        // device when none is stored; if that device read fails, the outer catch
                        // skips every remaining serial setting.
                        if (backlightLevel == null)
                        {
                            backlightLevel = Result2Int(DisplayWrite(port, "E03F", readBytes: 2));  // Backlight level
                        }

                        // Each setting has its own try, so an invalid or failed value adds one
                        // prefixed error while the others are still applied; a null field leaves
                        // that setting untouched.
                        if (dto.DBrightness != null)
                        {
                            try
                            {
                                if (dto.DBrightness < 0 || dto.DBrightness > 100) throw new ApplicationException($"Value [{dto.DBrightness}] out of range 0 - 100");

                                // Example: brightness 50 is hex "32", which is sent as the ASCII
                                // codes of its digits, "3332", so the command becomes "813332".
                                string cmd = $"81{LongToDeviceHex((long)dto.DBrightness)}";
                                _log.Info($"Set Display Brightness to {dto.DBrightness}: {cmd}");
                                // The two reply bytes are read but not inspected; only the echo of
                                // the command is checked, inside DisplayWrite.
                                DisplayWrite(port, cmd, readBytes: 2);
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"ApplyDisplaySettings - Brightness - error: {ex.Message}", ex is ApplicationException ? null : ex);
                                errors.Add($"Brightness: {ex.Message}");
                            }
                        }

                        if (dto.DBacklightLevel != null)
                        {
                            try
                            {
                                if (dto.DBacklightLevel < 0 || dto.DBacklightLevel > 100) throw new ApplicationException($"Value [{dto.DBacklightLevel}] out of range 0 - 100");

                                // Programming mode is sent again right before the backlight
                                // command, in addition to the call made after the acknowledge at
                                // the start.
                                DisplayWrite(port, "E730", readBytes: 1);                 // Set LCD in programming mode - without this command the E0 not working
                                string cmd = $"E0{LongToDeviceHex((long)dto.DBacklightLevel)}";
                                _log.Info($"Set Display Backlight level to {dto.DBacklightLevel}: {cmd}");
                                DisplayWrite(port, cmd, readBytes: 2);

                                // The stored level changes only after the device write succeeds,
                                // so a failed write keeps the old level for the next call's soft
                                // on/off decision.
                                LocalStoreService.SetBacklightLevel(dto.DBacklightLevel);
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"ApplyDisplaySettings - Backlight level - error: {ex.Message}", ex is ApplicationException ? null : ex);
                                errors.Add($"Backlight level: {ex.Message}");
                            }
                        }

                        if (dto.DRedColorBalance != null)
                        {
                            try
                            {
                                // The same 0–100 check as brightness applies here; an out-of-range
                                // value is reported as an error without writing anything to the
                                // device.
                                if (dto.DRedColorBalance < 0 || dto.DRedColorBalance > 100) throw new ApplicationException($"Value [{dto.DRedColorBalance}] out of range 0 - 100");

                                string cmd = $"B4{LongToDeviceHex((long)dto.DRedColorBalance)}";
                                _log.Info($"Set Display Red color balance to {dto.DRedColorBalance}: {cmd}");
                                DisplayWrite(port, cmd, readBytes: 2);
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"ApplyDisplaySettings - Red color balance - error: {ex.Message}", ex is ApplicationException ? null : ex);
                                errors.Add($"Red color balance: {ex.Message}");
                            }
                        }

                        if (dto.DGreenColorBalance != null)
                        {
                            try
                            {
                                if (dto.DGreenColorBalance < 0 || dto.DGreenColorBalance > 100) throw new ApplicationException($"Value [{dto.DGreenColorBalance}] out of range 0 - 100");

                                string cmd = $"B5{LongToDeviceHex((long)dto.DGreenColorBalance)}";
                                _log.Info($"Set Display Green color balance to {dto.DGreenColorBalance}: {cmd}");
                                DisplayWrite(port, cmd, readBytes: 2);
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"ApplyDisplaySettings - Green color balance - error: {ex.Message}", ex is ApplicationException ? null : ex);
                                errors.Add($"Green color balance: {ex.Message}");
                            }
                        }

                        if (dto.DBlueColorBalance != null)
                        {
                            try
                            {
                                if (dto.DBlueColorBalance < 0 || dto.DBlueColorBalance > 100) throw new ApplicationException($"Value [{dto.DBlueColorBalance}] out of range 0 - 100");

                                string cmd = $"B6{LongToDeviceHex((long)dto.DBlueColorBalance)}";
                                _log.Info($"Set Display Blue color balance to {dto.DBlueColorBalance}: {cmd}");
                                DisplayWrite(port, cmd, readBytes: 2);
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"ApplyDisplaySettings - Blue color balance - error: {ex.Message}", ex is ApplicationException ? null : ex);
                                errors.Add($"Blue color balance: {ex.Message}");
                            }
                        }

                        // 9Dxx        xx = 35,37,32,41,43    set  GAMMA to 1.8,2.0,2.2,2.4,2.6      $R(157, 157,157,157, 157)
                        // 9D3F         get GAMMA
                        if (dto.DGammaValue != null)
                        {
                            try
                            {
                                // Values are compared as decimals, so 2.20 matches 2.2 while a
                                // value such as 2.25 is rejected before any command is sent.
                                if (dto.DGammaValue != 1.8m && dto.DGammaValue != 2.0m && dto.DGammaValue != 2.2m && dto.DGammaValue != 2.4m && dto.DGammaValue != 2.6m)
                                {
                                    throw new ApplicationException($"Value [{dto.DGammaValue}] out of range, it must be 1.8 or 2.0 or 2.2 or 2.4 or 2.6");
                                }

                                // This mapping is the inverse of the gamma read in
                                // ReadZenrovexData, so a value written here reads back as the same
                                // number.
                                string gammaCodeAsciStr = dto.DGammaValue switch
                                {
                                    1.8m => "5",
                                    2.0m => "7",
                                    2.2m => "2",
                                    2.4m => "A",
                                    2.6m => "C",
                                    _ => throw new ApplicationException($"Value [{dto.DGammaValue}] out of range, it must be 1.8 or 2.0 or 2.2 or 2.4 or 2.6")
                                };

                                // Example: 2.4 maps to "A", whose ASCII code is 41 in hex, so the
                                // command sent is "9D41".
                                string cmd = $"9D{StringToDisplayHex(gammaCodeAsciStr)}";
                                _log.Info($"Set GAMMA to {dto.DGammaValue}: {cmd}");
                                DisplayWrite(port, cmd, readBytes: 1);
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"ApplyDisplaySettings - GAMMA - error: {ex.Message}", ex is ApplicationException ? null : ex);
                                errors.Add($"GAMMA: {ex.Message}");
                            }
                        }

                        // Going from a level above 0 to 0 switches the screen soft off, and from 0
                        // to above 0 switches it soft on. When DBacklightLevel is null, both
                        // comparisons are false and nothing is switched. This check compares only
                        // the earlier level with the requested value, so it runs even if the
                        // backlight write above failed.
                        if (backlightLevel > 0 && dto.DBacklightLevel == 0)
                        {
                            // The soft switch reuses the open port without another acknowledge,
                            // and a failure in it reaches the outer catch.
                            SetDisplaySoftOff(port);
                        }
                        else if (backlightLevel == 0 && dto.DBacklightLevel > 0)
                        {
                            SetDisplaySoftOn(port);
                        }

                        port.Close();
                    }
                }
                catch (Exception ex)
                {
                    // A failure to open the port, or in one of the shared steps outside the
                    // per-setting tries, ends the serial part and adds one general error.
                    _log.Error($"GetZenrovexData - Display - error: {ex.Message}", ex is ApplicationException ? null : ex);
                    errors.Add($"ApplyDisplaySettings error: {ex.Message}");
                }
            }

            // The touch screen is handled even when the serial part failed, because this block is
            // separate from the lock and from its catch.
            try
            {
                // Set touch screen status
                if (dto.DTouchScreenStatus == "ON")
                {
                    // Only the exact strings "ON" and "OFF" are acted on; any other value,
                    // including null, leaves the touch screen as it is. The setter is called only
                    // when the current state is not already reported as the requested one, and a
                    // non-empty string it returns is treated as an error.
                    if (TouchMatrixService.IsTouchMatrixEnabled() != true)
                    {
                        string? result = TouchMatrixService.SetEnabled(true);
                        if (!string.IsNullOrEmpty(result)) errors.Add(result);
                    }
                }
                else if (dto.DTouchScreenStatus == "OFF")
                {
                    if (TouchMatrixService.IsTouchMatrixEnabled() != false)
                    {
                        string? result = TouchMatrixService.SetEnabled(false);
                        if (!string.IsNullOrEmpty(result)) errors.Add(result);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"ApplyDisplaySettings - set touch metrix {dto.DTouchScreenStatus} error: {ex.Message}", ex is ApplicationException ? null : ex);
                errors.Add($"ApplyDisplaySettings - set touch metrix {dto.DTouchScreenStatus} error: {ex.Message}");
            }

            // Device status is sent with the request's MsgId whether or not errors occurred, and
            // an exception thrown here reaches the caller.
            await MainExecService.SendDeviceStatus(dto.MsgId);

            return errors;
        }

        /// <summary>
        /// Set LCD soft ON
        /// </summary>
        public static void SetDisplaySoftOn()
        {
            // This overload opens its own port through the private helper, so it must not be
            // called while this thread already holds an open display port.
            SetDisplaySoftOnOff(on: true);
        }

        /// <summary>
        /// Set LCD soft OFF
        /// </summary>
        public static void SetDisplaySoftOff()
        {
            SetDisplaySoftOnOff(on: false);
        }

        /// <summary>
        /// Set LCD soft ON/OFF (opens the port)
        /// </summary>
        /// <param name="on">True: on, false: off</param>
        private static void SetDisplaySoftOnOff(bool on)
        {
            // This helper opens its own port and writes every error only to the log, so the public
            // callers get no signal when switching fails.
            lock (_locker)
            {
                try
                {
                    using (var port = new SerialPort(Program.Config.DisplayPortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits, (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0) port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        if (Program.Config.DisplayWriteTimeout != 0) port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        DisplayWrite(port, "c131", readBytes: 1);                 // Acknowledge

                        // The port overload does the actual switching, after this method's
                        // acknowledge.
                        SetDisplaySoftOnOff(port, on);

                        port.Close();
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"SetDisplaySoftOnOf(on={on}) error: {ex.Message}", ex is ApplicationException ? null : ex);
                }
            }
        }

        /// <summary>
        /// Set LCD soft ON (on port)
        /// </summary>
        public static void SetDisplaySoftOn(SerialPort port)
        {
            SetDisplaySoftOnOff(port, on: true);
        }

        /// <summary>
        /// Set LCD soft OFF (on port)
        /// </summary>
        public static void SetDisplaySoftOff(SerialPort port)
        {
            SetDisplaySoftOnOff(port, on: false);
        }

        /// <summary>
        /// Set LCD soft ON/OFF (on port)
        /// </summary>
        /// <param name="on">True: on, false: off</param>
        public static void SetDisplaySoftOnOff(SerialPort port, bool on)
        {
            // With readBytes 0 and readAcknowledge set, DisplayWrite reads back only the echo of
            // the two bytes ("c8 31" becomes 0xC8 0x31 once spaces are removed); no reply data is
            // expected. This overload takes no lock itself and works on whatever port the caller
            // opened.
            if (on)
            {
                _log.Info("LCD soft ON");
                DisplayWrite(port, "c8 31", readBytes: 0, readAcknowledge: true);
            }
            else
            {
                _log.Info("LCD soft OFF");
                DisplayWrite(port, "c8 30", readBytes: 0, readAcknowledge: true);
            }
        }

        /// <summary>
        /// Set LCD backlight level
        /// </summary>
        /// <param name="backlightLevel">Level 0 - 100</param>
        /// <returns>true: success</returns>
        public static bool SetBacklightLevel(int backlightLevel)
        {
            // The range check sits inside the try, so an out-of-range level returns false just
            // like a device error does.
            lock (_locker)
            {
                try
                {
                    _log.Debug($"SetBacklightLevel {backlightLevel}");
                    if (backlightLevel < 0 || backlightLevel > 100) throw new ApplicationException($"Value [{backlightLevel}] out of range 0 - 100");

                    using (var port = new SerialPort(Program.Config.DisplayPortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits, (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0) port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        if (Program.Config.DisplayWriteTimeout != 0) port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        DisplayWrite(port, "c131", readBytes: 1);                 // Acknowledge
                        DisplayWrite(port, "E730", readBytes: 1);                 // Set LCD in programming mode - without this command the E0 not working

                        // Example: level 10 formats as "0A", whose digits are sent as the ASCII
                        // codes "3041", so the command becomes "E03041".
                        string cmd = $"E0{LongToDeviceHex(backlightLevel)}";
                        _log.Info($"Set Display Backlight level to {backlightLevel}: {cmd}");
                        DisplayWrite(port, cmd, readBytes: 2);

                        // Unlike ApplyDisplaySettings, this method neither updates the stored
                        // backlight level nor switches the screen soft on or off.
                        port.Close();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"SetBacklightLevel - error: {ex.Message}", ex is ApplicationException ? null : ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Execute a command (with or without return data)
        /// </summary>
        /// <param name="hexCmd"></param>
        /// <returns>Return value if readBytes>0 -> result; readBytes=0 -> ""; error -> error message</returns>
        public static string ExecuteCommand(string hexCmd, int readBytes = 0, bool enableAcknowledge = false)
        {
            // The returned string can mean three things: the reply bytes as ASCII when readBytes >
            // 0, an empty string when nothing was read, or the exception message on failure. A
            // caller therefore cannot tell an error from a reply by the return type alone.
            lock (_locker)
            {
                try
                {
                    _log.Debug($"ExecuteCommand {hexCmd}");

                    using (var port = new SerialPort(Program.Config.DisplayPortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits, (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0) port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        if (Program.Config.DisplayWriteTimeout != 0) port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        // Acknowledge is off by default here, while ExecuteCommands sends it by
                        // default.
                        if (enableAcknowledge)
                        {
                            DisplayWrite(port, "c131", readBytes: 1);                 // ACKNOWLEDGE
                        }
                        // readAcknowledge is not passed, so with readBytes 0 nothing is read back,
                        // not even the echo.
                        var result = DisplayWrite(port, hexCmd, readBytes: readBytes); // CMD without acknowledge!

                        port.Close();
                        return readBytes > 0 && result != null ? System.Text.Encoding.ASCII.GetString(result) : "";
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"ExecuteCommand - error: {ex.Message}", ex is ApplicationException ? null : ex);
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Execute a list of commands (without return data)
        /// </summary>
        /// <param name="execCommands">Command list</param>
        /// <param name="enableAcknowledge">Enable ACKNOWLEDGE command</param>
        public static void ExecuteCommands(List<AppConfigDisplayCmd>? execCommands, bool enableAcknowledge = true)
        {
            // Empty input returns before the lock is taken or the port is opened.
            if (execCommands == null || execCommands.Count == 0)
            {
                _log.Debug($"Skipping execute display commands, execCommands is null or empty");
                return;
            }

            lock (_locker)
            {
                try
                {
                    _log.Info($"ExecuteCommands start: {JsonConvert.SerializeObject(execCommands, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })}");

                    using (var port = new SerialPort(Program.Config.DisplayPortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits, (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0) port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        if (Program.Config.DisplayWriteTimeout != 0) port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        if (enableAcknowledge)
                        {
                            DisplayWrite(port, "c131", readBytes: 1);                 // ACKNOWLEDGE
                        }

                        // Execute commands
                        foreach (var cmd in execCommands)
                        {
                            // Each command uses its own read length, echo check and pause. The
                            // first command that still fails after DisplayWrite's retries stops
                            // the rest, and that error is only logged.
                            var result = DisplayWrite(port, cmd.HexCmd, readBytes: cmd.ReadBytes, readAcknowledge: cmd.ReadAcknowledge);

                            if (cmd.ReadBytes > 0 && result != null)
                            {
                                // Show read result
                                _log.Info($"Execute [{cmd.HexCmd}] result: [{ByteArrayToString(result)}]");
                            }

                            // The pause runs with the lock held and the port open, so other
                            // display calls wait for it too.
                            if (cmd.Sleep > 0)
                            {
                                _log.Debug($"Sleep {cmd.Sleep}");
                                Thread.Sleep(cmd.Sleep);
                            }
                        }

                        port.Close();
                        _log.Info($"ExecuteCommands end");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"ExecuteCommands - error: {ex.Message}", ex is ApplicationException ? null : ex);
                }
            }
        }

        /// <summary>
        /// Set DBacklightAutomaticStatus
        /// </summary>
        /// <param name="dto"></param>
        /// <returns>OK or error</returns>
        public static async Task<string> ApplyAmbientSensorSettings(DeviceLocalSettingsDto dto)
        {
            // The display lock is used here only to keep this read-modify-write of the local store
            // from interleaving with other lock holders; no port is opened.
            lock (_locker)
            {
                _log.Debug($"ApplyAmbientSensorSettings {JsonConvert.SerializeObject(dto, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })}");

                // The four limits are required only when automatic backlight is switched on. These
                // exceptions are not caught here, so they reach the caller and leave the store
                // unchanged.
                if (dto.DBacklightAutomaticStatus == true)
                {
                    if (dto.DMinBacklight == null) throw new ApplicationException("Invalid data MinBacklight is null");
                    if (dto.DMaxBacklight == null) throw new ApplicationException("Invalid data MaxBacklight is null");

                    if (dto.DMinAmbientLight == null) throw new ApplicationException("Invalid data MinAmbientLight is null");
                    if (dto.DMaxAmbientLight == null) throw new ApplicationException("Invalid data MaxAmbientLight is null");
                }

                // All five fields are copied as given, so when automatic mode is off or unset,
                // null values overwrite the stored ones.
                var current = LocalStoreService.GetLoacalStore();
                current.DeviceLocalSettings.DBacklightAutomaticStatus = dto.DBacklightAutomaticStatus;
                current.DeviceLocalSettings.DMinBacklight = dto.DMinBacklight;
                current.DeviceLocalSettings.DMaxBacklight = dto.DMaxBacklight;
                current.DeviceLocalSettings.DMinAmbientLight = dto.DMinAmbientLight;
                current.DeviceLocalSettings.DMaxAmbientLight = dto.DMaxAmbientLight;
                LocalStoreService.SaveLoacalStore(current);
            }

            // Status is pushed after the lock is released, and no message id is passed.
            await MainExecService.SendDeviceStatus();

            return "OK";
        }

        /// <summary>
        /// Set the display off time ranges
        /// </summary>
        /// <param name="dto"></param>
        /// <returns>OK or error</returns>
        public static async Task<string> ApplyTurnDisplayOffSettings(DeviceLocalSettingsDto dto)
        {
            lock (_locker)
            {
                _log.Debug($"ApplyTurnDisplayOffSettings {JsonConvert.SerializeObject(dto, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })}");

                // There is no validation: all six time fields, null or not, replace the stored
                // ones, and an exception from the store reaches the caller.
                var current = LocalStoreService.GetLoacalStore();
                current.DeviceLocalSettings.WdTimeOffFrom = dto.WdTimeOffFrom;
                current.DeviceLocalSettings.WdTimeOffTo = dto.WdTimeOffTo;
                current.DeviceLocalSettings.WkndTimeOffFrom = dto.WkndTimeOffFrom;
                current.DeviceLocalSettings.WkndTimeOffTo = dto.WkndTimeOffTo;
                current.DeviceLocalSettings.HolTimeOffFrom = dto.HolTimeOffFrom;
                current.DeviceLocalSettings.HolTimeOffTo = dto.HolTimeOffTo;

                LocalStoreService.SaveLoacalStore(current);
            }

            await MainExecService.SendDeviceStatus();

            return "OK";
        }

        /// <summary>
        /// Read display source, set result to dto.DSource
        /// </summary>
        /// <param name="dto"></param>
        public static void GetDisplaySource(ZenrovexAllDataDto dto)
        {
            // This follows the same pattern as GetZenrovexData but reads only the source and has
            // no retry loop, so a single failed DisplayWrite becomes a dto error.
            lock (_locker)
            {
                try
                {
                    _log.Info("GetDisplaySource start");

                    using (var port = new SerialPort(Program.Config.DisplayPortName, Program.Config.DisplayBaudRate, (Parity)Program.Config.DisplayParity, Program.Config.DisplayDataBits, (StopBits)Program.Config.DisplayStopBits))
                    {
                        port.Handshake = Handshake.None;
                        if (Program.Config.DisplayReadTimeout != 0) port.ReadTimeout = Program.Config.DisplayReadTimeout;
                        if (Program.Config.DisplayWriteTimeout != 0) port.WriteTimeout = Program.Config.DisplayWriteTimeout;
                        port.Open();
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug("Port opened");
                        }

                        DisplayWrite(port, "c131", readBytes: 1);         // ACKNOWLEDGE

                        ReadDisplaySource(port, dto);

                        port.Close();
                        _log.Info("GetDisplaySource end");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"GetDisplaySource - error: {ex.Message}", ex is ApplicationException ? null : ex);
                    dto.AddError($"Display - {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The two reply bytes are turned into an uppercase hex string and matched against three
        /// known codes. An unknown reply adds a dto error and leaves DSource as it was, while a
        /// failed DisplayWrite throws to the caller.
        /// </summary>
        private static void ReadDisplaySource(SerialPort port, ZenrovexAllDataDto dto)
        {
            var result = ByteArrayToString(DisplayWrite(port, "983F", readBytes: 2)); // Display source

            switch (result)
            {
                case "5031": dto.DSource = DisplayPortSource; break;
                case "4831": dto.DSource = DisplayHdmiSource; break;
                case "4131": dto.DSource = DisplayArgbSource; break;
                default: dto.AddError($"Display - Unknown display source [{result}]"); break;
            }
            _log.Debug($"Display source [{result}] read [{dto.DSource}] ");
        }

        /// <summary>
        /// Convert received result to Int
        /// </summary>
        /// <param name="result">Result data</param>
        /// <returns></returns>
        public static int Result2Int(byte[] result)
        {
            // The reply bytes are read as ASCII hex digits: bytes 0x36 0x34 give "64", which
            // parses as 100. Non-hex characters or an empty array make int.Parse throw a
            // FormatException.
            return int.Parse(System.Text.Encoding.ASCII.GetString(result), System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Write data on display serial port
        /// </summary>
        /// <param name="port">Port</param>
        /// <param name="hex">Hex string</param>
        /// <param name="readBytes">Read bytes</param>
        /// <param name="readAcknowledge">Read acknowledge (don't use it for read commands)</param>
        /// <returns>Return value if readBytes>0 -> result; readBytes=0 -> null</returns>
        /// <exception cref="ApplicationException"></exception>
        public static byte[]? DisplayWrite(SerialPort port, string hex, int readBytes = 0, bool readAcknowledge = false)
        {
            _log.Debug($"Display write: [{hex}]");

            // Attempts total 1 + DisplayWriteRetryCnt: a count of 2 runs tries 1, 2 and 3, and a
            // count of 0 or less still gives one try. A successful attempt returns from inside the
            // loop.
            int tryCnt = 0;
            Exception? lastError = null;
            do
            {
                ++tryCnt;
                try
                {
                    // Only retries wait DisplayWriteRetryTimeout milliseconds first, and they also
                    // clear the input buffer so that leftovers from the failed try are not taken
                    // as this try's echo.
                    if (tryCnt > 1 && Program.Config.DisplayWriteRetryTimeout > 0)
                    {
                        Thread.Sleep(Program.Config.DisplayWriteRetryTimeout);
                    }
                    if (tryCnt > 1)
                    {
                        port.DiscardInBuffer();     // late bytes of the failed try
                    }

                    // Spaces are removed, so "c8 31" and "c831" send the same two bytes; what
                    // remains must be an even number of hex digits.
                    hex = hex.Replace(" ", "");
                    byte[] buffOut = HexStringToByteArray(hex);
                    port.Write(buffOut, 0, buffOut.Length);

                    if (Program.Config.DebugMode)
                    {
                        _log.Debug($"{buffOut.Length} bytes written");
                    }

                    // The device is expected to echo every written byte before its reply, so the
                    // buffer holds both. Writing 2 bytes with readBytes 2 reads 4 bytes, checks
                    // the first 2 against what was sent and returns the last 2. With only
                    // readAcknowledge set, the echo is checked and an empty array is returned.
                    if (readBytes > 0 || readAcknowledge)
                    {
                        byte[] nByte = new byte[buffOut.Length + readBytes];
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug($"Start reading {nByte.Length} bytes");
                        }
                        for (int i = 0; i < nByte.Length; i++)
                        {
                            // ReadByte blocks until a byte arrives or the read timeout expires; a
                            // timeout throws, and like any other failure here it counts as one
                            // failed try.
                            int nChar = port.ReadByte();
                            if (Program.Config.DebugMode)
                            {
                                _log.Debug($"Asci byte {i + 1}: [{nChar}]");
                            }
                            nByte[i] = System.Convert.ToByte(nChar);
                        }
                        if (Program.Config.DebugMode)
                        {
                            _log.Debug($"{nByte.Length} bytes read: [{ByteArrayToString(nByte)}]");
                        }

                        bool acknowledgeOk = true;
                        for (int i = 0; i < buffOut.Length; i++)
                        {
                            if (buffOut[i] != nByte[i])
                            {
                                acknowledgeOk = false;
                                break;
                            }
                        }

                        // A mismatched echo throws inside the try, so it is retried just like a
                        // timeout.
                        if (!acknowledgeOk)
                        {
                            throw new ApplicationException($"Acknowledge not ok -> input = [{ByteArrayToString(buffOut)}], output = [{ByteArrayToString(nByte)}]");
                        }

                        byte[] result = nByte.Skip(buffOut.Length).ToArray();
                        _log.Debug($"Result: [{ByteArrayToString(result)}]");
                        return result;
                    }
                    // When nothing is read, null is returned; the callers that read nothing ignore
                    // the result.
                    return null;
                }
                catch (Exception ex)
                {
                    // Every exception is caught here, including TimeoutException, so callers only
                    // ever see the ApplicationException thrown after the last try.
                    lastError = ex;
                    _log.Warn($"DisplayWrite [{hex}] try {tryCnt} Exception: {ex.Message}");
                    continue;
                }
            } while (tryCnt <= Program.Config.DisplayWriteRetryCnt);
            // lastError is always set at this point, because the loop only falls through after a
            // caught exception; a success returns earlier.
            throw new ApplicationException($"DisplayWrite failed (try count {tryCnt}), last error: {lastError!.Message}");
        }

        /// <summary>
        /// Convert long to device string HEX value: 100 => 3634, 50 => 3332
        /// </summary>
        /// <param name="value">Numeric value</param>
        /// <returns></returns>
        public static string LongToDeviceHex(long value)
        {
            // The number is formatted as uppercase hex with at least two digits, and then each
            // digit is written as its ASCII code: 10 gives "0A", then "3041". Values from 0 to 100
            // always produce four characters, which is two bytes on the wire.
            return string.Join("", value.ToString("X2").Select(x => $"{(int)x:X2}"));
        }

        /// <summary>
        /// Convert ascii string value to display hex string: "3" => "33", "2.2" => "322E32"
        /// </summary>
        /// <param name="value">Asci string</param>
        /// <returns></returns>
        public static string StringToDisplayHex(string value)
        {
            // Each character becomes its character code as two uppercase hex digits: "A" gives
            // "41". A character above 0xFF would produce more than two digits.
            return string.Join("", value.Select(x => $"{(int)x:X2}"));
        }

        /// <summary>
        /// Convert hex string to byte array: "4B697373303138" => new byte[] { 0x4B, 0x69, 0x73, 0x73, 0x30, 0x31, 0x38 }; 
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(string hex)
        {
            // Parses each two-character pair starting at an even position in base 16, accepting
            // either case: "c831" gives 0xC8 and 0x31. An odd-length string makes the last
            // Substring call throw.
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => System.Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        /// <summary>
        /// Convert byte array to hex string: new byte[] { 0x4B, 0x69, 0x73, 0x73, 0x30, 0x31, 0x38 }; => "4B697373303138";
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        public static string ByteArrayToString(byte[] ba)
        {
            // BitConverter produces uppercase pairs joined by dashes, and the dashes are removed;
            // an empty array gives an empty string. ReadDisplaySource depends on this uppercase
            // form when it matches source codes.
            return BitConverter.ToString(ba).Replace("-","");
        }

        /// <summary>
        /// Convert hex string to ascii string
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationException"></exception>
        public static string HexToAscii(string hexString)
        {
            try
            {
                string ascii = string.Empty;

                // Spaces are removed first, then each two-digit pair becomes the character with
                // that code: "31 32" gives "12". Any parse failure, including an odd length, is
                // rethrown as an ApplicationException whose message shows the string after the
                // spaces were removed.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(hexString);
                sb.Replace(" ", "");
                sb.Replace("  ", "");

                hexString = sb.ToString();
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    string hs = hexString.Substring(i, 2);
                    uint decval = System.Convert.ToUInt32(hs, 16);
                    char character = System.Convert.ToChar(decval);
                    ascii += character;
                }
                return ascii;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Invalid Hexadecimal Value [{hexString}]: {ex.Message}", ex);
            }
        }

    }
}
