/*
 * Runs a repeating device cycle that optionally runs a Python script, then gathers hardware
 * readings into one status object, applies the display and status automation to it, and sends it
 * as a JSON event through the device client. StartExecLoopAsync drives the cycle and paces it to
 * the configured interval. SendDeviceStatus reads the local store, gets a filled status object
 * from GetDeviceStatus, then runs these steps in order: out-of-order detection, scheduled display
 * off, automatic or stored backlight, and display soft off/on. Each step changes both the hardware
 * and the same status object, and that object is what gets sent. If sending fails, the JSON is
 * appended to a local file.
 */
using App.Dto;
using log4net;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace App.Services
{
    /// <summary>
    /// Static service with no instance state: the logger, the lock used by GetDeviceStatus, the
    /// serializer settings and the loop counter are shared by every caller.
    /// </summary>
    internal class MainExecService
    {
        private static readonly ILog _log = LogManager.GetLogger("MainExecService");
        /// <summary>
        /// Held only inside GetDeviceStatus, so two status reads never query the hardware services
        /// at the same time; the automation that follows in SendDeviceStatus runs outside it.
        /// </summary>
        private static readonly object _locker = new();

        /// <summary>
        /// Properties left null are left out of the JSON, so readings that a service did not fill
        /// produce no field rather than a null field.
        /// </summary>
        private static readonly JsonSerializerSettings _msgSerializerSettings = new() { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Counts loop passes for the log lines only; only the exec loop increments it.
        /// </summary>
        private static int _execCnt = 0;

        /// <summary>
        /// The numeric values are compared with DeviceStatusId from the local store, so they must
        /// keep matching the ids stored there.
        /// </summary>
        public enum DeviceStatus
        {
            Pending = 1,
            Active = 2,
            Maintenance = 3,
            Deactivated = 4,
            OutOfOrder = 5
        };

        /// <summary>
        /// Runs one cycle per pass until the token is cancelled. The script and the status send
        /// each have their own catch, so a failure in one never skips the other. Exceptions from
        /// the whole pass are logged and the loop goes on; only a TaskCanceledException ends it.
        /// Throughout this file, ApplicationException is logged with a null exception, so the
        /// expected failures it carries log only their message and no stack trace.
        /// </summary>
        public static async Task StartExecLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    _execCnt++;
                    var watch = Stopwatch.StartNew();
                    _log.Debug($"ExecLoop {_execCnt} start");

                    #region PythonFile

                    // An empty PythonFile setting turns the script step off completely.
                    if (!string.IsNullOrEmpty(Program.Config.PythonFile))
                    {
                        try
                        {
                            PythonService.ExecutePythonScript();
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"Execute PythonFile [{Program.Config.PythonFile}] error: {ex.Message}", (ex is ApplicationException) ? null : ex);
                        }
                    }

                    #endregion PythonFile

                    #region Device status

                    try
                    {
                        await SendDeviceStatus();
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"SendDeviceStatus error: {ex.Message}", (ex is ApplicationException) ? null : ex);
                    }

                    #endregion Device status

                    _log.Debug($"ExecLoop {_execCnt} end");

                    watch.Stop();

                    #region Sleep

                    // With ExecIntervalSec at zero or below, passes run back to back with no
                    // delay.
                    if (Program.Config.ExecIntervalSec > 0)
                    {
                        // Example: ExecIntervalSec 60 gives 60000 ms; a pass that took 1500 ms
                        // then sleeps 60000 - 1500 - 10 = 58490 ms, so a new pass starts about
                        // once a minute.
                        var loopTimeInterval = Program.Config.ExecIntervalSec * 1000;

                        // 10 ms reduction
                        var sleepInterv = (loopTimeInterval - watch.ElapsedMilliseconds) - 10;
                        if (sleepInterv > 0)
                        {
                            if (Program.Config.DebugMode)
                            {
                                _log.Debug($"Ext exec loop - start sleep {sleepInterv} ms = {loopTimeInterval} ms - {watch.ElapsedMilliseconds} ms");
                            }
                            // Cancelling the token during this delay throws TaskCanceledException,
                            // which the catch below turns into a clean exit from the loop.
                            await Task.Delay((int)sleepInterv, ct);
                            continue;
                        }
                        else
                        {
                            // No sleep when the pass took longer than the interval, so the next
                            // pass starts right away.
                            _log.Warn($"Loop execution ElapsedMilliseconds {watch.ElapsedMilliseconds} exceeded interval time {loopTimeInterval} ms... immediatelly continuing with next loop execution");
                        }
                    }

                    #endregion Sleep
                }
                catch (TaskCanceledException)
                {
                    _log.Info("User canceled");
                    break;
                }
                catch (Exception ex)
                {
                    _log.Error($"ExecLoop {_execCnt} error: {ex.Message}", (ex is ApplicationException) ? null : ex);
                }
                finally
                {
                    // Runs on every path, including after the continue that follows the sleep and
                    // before the break on cancel.
                    _log.Debug($"ExecLoop {_execCnt} exit");
                }
            }
        }

        /// <summary>
        /// Builds a status object stamped with the configured device id and the UTC time, copies
        /// the stored backlight limits into it, then has each hardware service fill its own fields
        /// in turn. If one service throws, the services after it are skipped, and the partly filled
        /// object is still returned with the error only logged, so callers must cope with missing
        /// readings.
        /// </summary>
        public static ZenrovexAllDataDto GetDeviceStatus(LocalStoreService.LocalStoreData localStoreData)
        {
            _log.Debug("GetDeviceStatus enter");

            lock (_locker)
            {
                _log.Info("GetDeviceStatus start");

                var all = new ZenrovexAllDataDto()
                {
                    IotDeviceId = Program.Config.DeviceId,
                    DeviceDt = DateTime.UtcNow
                };
                try
                {
                    #region Device status data

                    // The stored limits are copied first so that they are sent even when a
                    // hardware read below fails.
                    all.DMinAmbientLight = localStoreData.DeviceLocalSettings.DMinAmbientLight;
                    all.DMaxAmbientLight = localStoreData.DeviceLocalSettings.DMaxAmbientLight;
                    all.DMinBacklight = localStoreData.DeviceLocalSettings.DMinBacklight;
                    all.DMaxBacklight = localStoreData.DeviceLocalSettings.DMaxBacklight;
                    all.DBacklightAutomaticStatus = localStoreData.DeviceLocalSettings.DBacklightAutomaticStatus;

                    DeviceEcuService.GetZenrovexData(all);
                    DisplayService.GetZenrovexData(all);
                    YoctoService.GetZenrovexLiquidSensorData(all);
                    YoctoService.GetZenrovexAmbientSensorData(all);
                    UpsService.GetZenrovexData(all);
                    PowerRelayService.GetZenrovexData(all);
                    RouterService.GetZenrovexData(all);
                    TouchMatrixService.GetZenrovexData(all);                    

                    _log.Info("GetDeviceStatus end");
                    #endregion Device status data
                }
                catch (Exception ex)
                {
                    _log.Error($"GetDeviceStatus error: {ex.Message}", (ex is ApplicationException) ? null : ex);
                }

                return all;
            }
        }

        /// <summary>
        /// Builds and sends one status event. The optional msgId is copied into the event so a
        /// reply can be matched to its request. Each automation step has its own catch, so a
        /// failure in one still lets the later steps run and the event is always sent. Some step
        /// errors are also added to the event through AddError, so they reach the receiver as well
        /// as the log.
        /// </summary>
        public static async Task SendDeviceStatus(string msgId = null)
        {
            var localStoreData = LocalStoreService.GetLoacalStore();
            var all  = GetDeviceStatus(localStoreData);

            // Level before any automation runs; the soft off/on step compares it with the final
            // level to see whether the display was switched off or back on in this call.
            var originalDisplayBacklightLevel = all.DBacklightLevel;

            if (msgId != null) { all.MsgId = msgId; }      

            try
            {
                #region Custom read commands
                try
                {
                    // The null-conditional makes a missing command list count as zero, so nothing
                    // runs.
                    if (Program.Config.ExecDisplayCommands?.Count > 0)
                    {
                        DisplayService.ExecuteCommands(Program.Config.ExecDisplayCommands);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Program.Config.ExecDisplayCommands error: " + ex.Message, (ex is ApplicationException) ? null : ex);
                }
                #endregion Custom read commands

                #region Status automation

                try
                {
                    // Out of order - ZENROVEX-16
                    // Device status = Out of order
                    // UPS - On battery
                    // Internal temperature >= 48C
                    var outOfOrder =
                        localStoreData.DeviceStatusId == (int)DeviceStatus.OutOfOrder ||
                        (localStoreData.DeviceStatusId != (int)DeviceStatus.Maintenance &&
                        (all.UStatus?.ToLower() == "on battery" ||
                        (all.EInternalTemp >= 48)));

                    _log.Debug($"Out of order: {outOfOrder}");
                    // 0 marks out of order and 1 normal in the sent event.
                    all.StatusId = outOfOrder ? 0 : 1;

                    // Commands run only when the current source differs from the target source, so
                    // an unchanged state sends nothing to the display on each pass. The source is
                    // read again afterwards, so the event reports the source the display actually
                    // took, and touch input is turned off while the device is out of order.
                    if (outOfOrder && all.DSource != Program.Config.OutOfOrderDisplaySource)
                    {
                        _log.Info("Changing display source -> ExecOutOfOrderDisplayCommand");
                        DisplayService.ExecuteCommands(Program.Config.ExecOutOfOrderDisplayCommand);
                        DisplayService.GetDisplaySource(all);
                        TouchMatrixService.SetEnabled(false);

                    }
                    else if (!outOfOrder && all.DSource != Program.Config.NormalDisplaySource)
                    {
                        _log.Info("Changing display source -> ExecNormalStatusDisplayCommand");
                        DisplayService.ExecuteCommands(Program.Config.ExecNormalStatusDisplayCommand);
                        DisplayService.GetDisplaySource(all);
                        TouchMatrixService.SetEnabled(true);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Out of order feature error: {ex.Message}", (ex is ApplicationException) ? null : ex);
                }
                #endregion Status automation

                #region Automatic turn display off

                var devLocSett = localStoreData.DeviceLocalSettings;
                // Stays null when no schedule applies today or the schedule step throws; null lets
                // the brightness step below still run.
                bool? shouldBeDisplayOff = null;

                try
                {
                    // Check is current date holiday or...
                    var now = DateTime.Now;
                    // Uses local time, unlike the UTC timestamps in the event, because the
                    // schedules are given in local wall-clock time.
                    bool isHoliday = IsHoliday(now);
                    bool isWeekend = IsWeekend(now);

                    // Convert.ToDateTime on a time-only string returns that time on today's date,
                    // so each From/To becomes today's boundary; a string that cannot be parsed
                    // throws and skips the whole schedule step.
                    DateTime? holTimeOffFrom = string.IsNullOrEmpty(devLocSett.HolTimeOffFrom) ? null : Convert.ToDateTime(devLocSett.HolTimeOffFrom);
                    DateTime? holTimeOffTo = string.IsNullOrEmpty(devLocSett.HolTimeOffTo) ? null : Convert.ToDateTime(devLocSett.HolTimeOffTo);
                    DateTime? wkndTimeOffFrom = string.IsNullOrEmpty(devLocSett.WkndTimeOffFrom) ? null : Convert.ToDateTime(devLocSett.WkndTimeOffFrom);
                    DateTime? wkndTimeOffTo = string.IsNullOrEmpty(devLocSett.WkndTimeOffTo) ? null : Convert.ToDateTime(devLocSett.WkndTimeOffTo);
                    DateTime? wdTimeOffFrom = string.IsNullOrEmpty(devLocSett.WdTimeOffFrom) ? null : Convert.ToDateTime(devLocSett.WdTimeOffFrom);
                    DateTime? wdTimeOffTo = string.IsNullOrEmpty(devLocSett.WdTimeOffTo) ? null : Convert.ToDateTime(devLocSett.WdTimeOffTo);

                    // Priority is holiday, then weekend, then weekday. A holiday that has no
                    // holiday schedule falls through to the weekend or weekday schedule for that
                    // day.
                    if (isHoliday && holTimeOffFrom != null && holTimeOffTo != null)
                    {
                        // Time-off schedule from 11PM -> 2AM next day
                        if (holTimeOffFrom > holTimeOffTo)
                        {
                            // For an overnight window such as 23:00 to 02:00, at 01:00 the From
                            // moves back to yesterday 23:00, so 01:00 falls inside; at 15:00 the
                            // To moves to tomorrow 02:00 and 15:00 falls outside. The end is
                            // exclusive.
                            if (now < holTimeOffTo) { holTimeOffFrom = holTimeOffFrom.Value.AddDays(-1); }
                            else { holTimeOffTo = holTimeOffTo.Value.AddDays(1); }
                        }
                        shouldBeDisplayOff = now >= holTimeOffFrom && now < holTimeOffTo;
                        _log.Debug($"Automatic turn display off = {shouldBeDisplayOff} -> using holiday schedule");
                    }
                    else if (isWeekend && wkndTimeOffFrom != null && wkndTimeOffTo != null)
                    {
                        // Time-off schedule from 11PM -> 2AM next day
                        if (wkndTimeOffFrom > wkndTimeOffTo)
                        {
                            if (now < wkndTimeOffTo) { wkndTimeOffFrom = wkndTimeOffFrom.Value.AddDays(-1); }
                            else { wkndTimeOffTo = wkndTimeOffTo.Value.AddDays(1); }
                        }
                        shouldBeDisplayOff = now >= wkndTimeOffFrom && now < wkndTimeOffTo;
                        _log.Debug($"Automatic turn display off = {shouldBeDisplayOff} -> using weekend schedule");
                    }
                    else if (!isWeekend && wdTimeOffFrom != null && wdTimeOffTo != null)
                    {
                        // Time-off schedule from 11PM -> 2AM next day
                        if (wdTimeOffFrom > wdTimeOffTo)
                        {
                            if (now < wdTimeOffTo) { wdTimeOffFrom = wdTimeOffFrom.Value.AddDays(-1); }
                            else { wdTimeOffTo = wdTimeOffTo.Value.AddDays(1); }
                        }
                        shouldBeDisplayOff = now >= wdTimeOffFrom && now < wdTimeOffTo;
                        _log.Debug($"Automatic turn display off = {shouldBeDisplayOff} -> using workday schedule");
                    }
                    else
                    {
                        _log.Debug($"Automatic turn display off not scheduled for today");
                    }

                    if (shouldBeDisplayOff == true)
                    {
                        // Turn OFF DISPLAY - if was ON
                        if (all.DBacklightLevel > 0)
                        {
                            // The current level is saved before blanking, so that when the off
                            // window ends the display can be brought back to it.
                            LocalStoreService.SetBacklightLevel(all.DBacklightLevel);

                            if (DisplayService.SetBacklightLevel(0))
                            {
                                all.DBacklightLevel = 0;
                                _log.Debug("Automatic turn display off - display turned off");
                            }
                        }
                    }
                    else if (shouldBeDisplayOff == false)
                    {
                        if (all.DBacklightLevel == 0)
                        {
                            // Falls back to full brightness 100 when no level was ever stored.
                            var prevLevel = localStoreData.BacklightLevel ?? 100;
                            if (DisplayService.SetBacklightLevel(prevLevel))
                            {
                                all.DBacklightLevel = prevLevel;

                                _log.Debug($"Automatic turn display off - display turned on - backlight level set to {prevLevel}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Error executing automatic turn display on/off: {ex.Message}", (ex is ApplicationException) ? null : ex);
                    all.AddError($"Error executing automatic turn display on/off: {ex.Message}");
                }

                #endregion Automatic turn display off

                #region Automatic turn display light level

                // Skipped only while the schedule says the display should be off; a null result,
                // which means no schedule or an error, still adjusts brightness.
                if ((shouldBeDisplayOff != true))
                {
                    try
                    {
                        if (localStoreData.DeviceLocalSettings.DBacklightAutomaticStatus == true)
                        {
                            try
                            {

                                var alCur = (decimal?)all.DAmbientLight;
                                var alMin = (decimal?)devLocSett.DMinAmbientLight;
                                var alMax = (decimal?)devLocSett.DMaxAmbientLight;
                                var blMin = (decimal?)devLocSett.DMinBacklight;
                                var blMax = (decimal?)devLocSett.DMaxBacklight;

                                // Clamps the ambient reading to the configured range. When any of
                                // the five values is null, the lifted comparisons are false and
                                // the arithmetic gives null, so the null branch below is taken.
                                if (alCur < alMin) { alCur = alMin; }
                                if (alCur > alMax) { alCur = alMax; }

                                var alDiff = alMax - alMin;

                                // Linear map from the ambient range to the backlight range.
                                // Example: ambient 300 in 100..500 gives p = 200 / 400 = 0.5; with
                                // backlight 20..80, bl = 0.5 * 60 + 20 = 50. Equal min and max
                                // ambient makes this decimal division throw, and the inner catch
                                // records that error.
                                var p = (alCur - alMin) / (alDiff);
                                var bl = (p * (blMax - blMin)) + blMin;

                                // Math.Round on a decimal rounds halves to the even neighbour, so
                                // 42.5 gives 42 and 43.5 gives 44.
                                var backlightLevel = bl == null ? (int?)null : Convert.ToInt32(Math.Round(bl.Value));

                                _log.Debug($"Automatic backlight = [{bl}] -> [{backlightLevel}] -> calculated from DBacklightLevel=[{all.DBacklightLevel}], alCur=[{alCur}] alMin=[{alMin}], alMax=[{alMax}], blMIn=[{blMin}], blMax=[{blMax}]");


                                if (backlightLevel == null)
                                {
                                    _log.Debug($"Automatic backlight level calculated value is null");
                                }
                                else
                                {
                                    if (backlightLevel < 0 || backlightLevel > 100) { throw new ApplicationException($"Calculated value {backlightLevel} out of range 0 - 100"); }

                                    // ZENROVEX-19
                                    if (backlightLevel == all.DBacklightLevel)
                                    {
                                        _log.Debug($"Automatic backlight level calculated value {backlightLevel} not chenged");
                                    }
                                    else if (DisplayService.SetBacklightLevel(backlightLevel.Value))
                                    {
                                        all.DBacklightLevel = backlightLevel;

                                        _log.Debug($"Automatic backlight level chenged to {backlightLevel}");

                                        // Saving the new level means that a later scheduled off
                                        // and on, or switching to manual mode, restores this
                                        // level.
                                        LocalStoreService.SetBacklightLevel(backlightLevel);
                                    }
                                    else
                                    {
                                        throw new ApplicationException($"SetBacklightLevel to {backlightLevel} failed");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"Automatic backlight error: {ex.Message}", (ex is ApplicationException) ? null : ex);
                                all.AddError($"Automatic backlight error: {ex.Message}");
                            }
                        }
                        else
                        {
                            _log.Debug($"Automatic backlight calculation not enabled");

                            // In manual mode the display is held at the stored level, or 100 if
                            // none; the store is written only when it was empty, so a stored level
                            // is kept as it is.
                            var prevLevel = localStoreData.BacklightLevel ?? 100;
                            if (all.DBacklightLevel != prevLevel)
                            {
                                if (DisplayService.SetBacklightLevel(prevLevel))
                                {
                                    all.DBacklightLevel = prevLevel;

                                    _log.Debug($"Backlight level set to last stored value {prevLevel}");

                                    if (localStoreData.BacklightLevel == null)
                                    {
                                        // First time backlight info is stored
                                        LocalStoreService.SetBacklightLevel(prevLevel);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Automatic backlight (turn display on) error: {ex.Message}", (ex is ApplicationException) ? null : ex);
                    }
                }
                #region DISP-SOFT-OFF/ON
                try
                {
                    // ZENROVEX-40: c8 30 000b 0c (00 off, 01 on)
                    if (originalDisplayBacklightLevel > 0 && all.DBacklightLevel == 0)
                    {
                        DisplayService.SetDisplaySoftOff();
                    }
                    else if (originalDisplayBacklightLevel == 0 && all.DBacklightLevel > 0)
                    {
                        DisplayService.SetDisplaySoftOn();
                    }
                }
                catch (Exception ex)
                {
                    // The text names the direction from the final level, so it matches the call
                    // that was tried above.
                    var msg = $"Error executing LCD soft {(all.DBacklightLevel == 0 ? "OFF" : "ON")} ({(all.DBacklightLevel == 0 ? "c8 30" : "c8 31")}): {ex.Message}";
                    _log.Error(msg, (ex is ApplicationException) ? null : ex);
                    all.AddError(msg);
                }
                #endregion
                #endregion Automatic turn display light level
            }
            catch (Exception ex)
            {
                _log.Error($"Loop automation execution error: {ex.Message}", (ex is ApplicationException) ? null : ex);
            }

            // Runs after all automation, so the event carries the levels, source and errors as
            // they are at this point, not as first read.
            await SendMessageAsync(all);
        }


        #region Message sender

        /// <summary>
        /// Stamps the UTC send time just before serializing and passes the event type on, so it
        /// travels as a message property beside the body.
        /// </summary>
        private static async Task SendMessageAsync(ZenrovexAllDataDto eventDto)
        {
            eventDto.SentDt = DateTime.UtcNow;

            await SendMessageAsync(
                JsonConvert.SerializeObject(eventDto, Formatting.None, _msgSerializerSettings),
                eventDto.EventType
                );
        }

        // Execute event does not have  eventDto.DevTypeAction value -> eventType should be passed manually
        private static async Task SendMessageAsync(string messageString, string eventType = null)
        {
            try
            {
                // The body is the UTF-8 bytes of the JSON; the eventType property is added only
                // when set, and it can be read without parsing the body.
                var message = new Message(Encoding.UTF8.GetBytes(messageString));
                _log.Debug($"SendingMessage [{eventType}] start: {messageString}");

                if (!string.IsNullOrEmpty(eventType))
                {
                    message.Properties.Add("eventType", eventType);
                }

                await Program.DeviceClient.SendEventAsync(message);

                _log.Debug($"SendingMessage [{eventType}] end");
            }
            catch (Exception ex)
            {
                // A send failure is logged with its full exception and never rethrown, so the loop
                // continues; the payload is kept through the file fallback below.
                _log.Error($"SendMessage [{eventType}] error: {ex.Message}", ex);

                if (!string.IsNullOrEmpty(messageString))
                {
                    OnSendMessageFailed(messageString);
                }
            }
        }

        /// <summary>
        /// Appends the failed JSON as one line to store/unsent_messages.txt under the application
        /// base directory, so each line holds one message. AppendAllLines creates the file when it
        /// is missing, but not the store folder. A write error is only logged, and the message is
        /// then lost.
        /// </summary>
        private static void OnSendMessageFailed(string messageString)
        {
            // Log message to file -> path to "unsent_messages.txt"
            var unsentMsgStore = Path.Combine(
               AppDomain.CurrentDomain.BaseDirectory,
               "store", "unsent_messages.txt");

            try
            {
                File.AppendAllLines(unsentMsgStore, new string[] { messageString });
            }
            catch (Exception ex)
            {
                _log.Error($"Error write [{messageString}] to unsent_messages file [{unsentMsgStore}]: {ex.Message}");
            }
        }

        #endregion Message sender

        #region Helpers

        private static bool IsWeekend(DateTime date)
        {
            // Uses the day of the date passed in; the caller passes local time, so the weekend
            // starts at local midnight.
            return date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
        }

        /// <summary>
        /// Holidays is a comma-separated list. An entry in d.M.yy form matches one date only, and
        /// an entry in d.M form matches that day every year. Entries are not trimmed, so a space
        /// after a comma stops that entry from matching.
        /// </summary>
        private static bool IsHoliday(DateTime date)
        {
            if (string.IsNullOrEmpty(Program.Config.Holidays)) { return false; }
            // The set is rebuilt on every call, so a change to Config.Holidays takes effect on the
            // next pass.
            var dateHash = new HashSet<string>(Program.Config.Holidays.Split(",", StringSplitOptions.RemoveEmptyEntries));

            return dateHash.Contains(date.ToString("d.M.yy")) || dateHash.Contains(date.ToString("d.M"));
        }

        #endregion Helpers
    }
}
