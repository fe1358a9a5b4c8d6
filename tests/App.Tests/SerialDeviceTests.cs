/*
 * Tests the display and enclosure-controller (ecu) readings and settings. Display settings must be
 * applied and range-checked. The ecu and display values must reach the status message, also under
 * a comma-decimal culture and zero display timeouts. The tests also cover the over-temperature
 * switch to the out-of-order source and the time windows and ambient light that drive the
 * backlight.
 */
using System.Globalization;
using App.Services;

namespace App.Tests
{
    public class SerialDeviceTests : HubTest
    {
        [Fact]
        public async Task ApplyDisplaySettings_SetsDisplay_ReportsOutOfRangeValue()
        {
            // Red 101 is outside 0-100, so it is the one error answered. The display's red stays
            // at 50, while the other values are applied.
            var settings = new { MsgId = "msg-42", DBrightness = 55, DBacklightLevel = 40, DRedColorBalance = 101, DGreenColorBalance = 20, DBlueColorBalance = 30, DGammaValue = 2.4m };

            var (status, result) = await Call("ApplyDisplaySettings", settings);
            var message = NextStatus();

            Assert.Equal(200, status);
            Assert.Equal("Red color balance: Value [101] out of range 0 - 100", (string?)result!.Single());
            var display = Stub.Read("display");
            // Gamma 2.4 is expected on the display as "A".
            Assert.Equal((55, 40, 50, 20, 30, "A"), ((int)display["brightness"]!, (int)display["backlight"]!, (int)display["red"]!, (int)display["green"]!, (int)display["blue"]!, (string?)display["gamma"]));
            Assert.Equal("msg-42", (string?)message["MsgId"]);
            Assert.Equal((55, 40, 50, 20, 30, 2.4m), ((int)message["DBrightness"]!, (int)message["DBacklightLevel"]!, (int)message["DRedColorBalance"]!, (int)message["DGreenColorBalance"]!, (int)message["DBlueColorBalance"]!, (decimal)message["DGammaValue"]!));
            // The applied backlight, 40, is also kept in the local store.
            Assert.Equal(40, LocalStoreService.GetLoacalStore().BacklightLevel);
        }

        [Fact]
        public async Task StatusMessage_CarriesEcuAndDisplayReadings_InCommaDecimalLocaleAndDefaultTimeouts()
        {
            // The fans array is read as speed and target pairs per fan, so 5 and 2200 become
            // EFan3Speed and EFan3Target.
            Stub.Set("ecu", new { fans = new[] { 1200, 2300, 1100, 2300, 5, 2200, 0, 0 }, internalTemp = 31.5, intakeTemp = 22.1, airFilters = "dirty", enclosure = "open", flags = "0204_0000" });
            Stub.Set("display", new { brightness = 90, gamma = "C", firmware = "FW998877" });

            var message = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Active });

            Assert.Equal((1200, 2300, 1100, 5, 2200, 0), ((int)message["EFan1Speed"]!, (int)message["EFan1Target"]!, (int)message["EFan2Speed"]!, (int)message["EFan3Speed"]!, (int)message["EFan3Target"]!, (int)message["EFan4Target"]!));
            Assert.Equal((31.5, 22.1, "dirty", "open"), ((double)message["EInternalTemp"]!, (double)message["EIntakeTemp"]!, (string?)message["EAirFilters"], (string?)message["EEnclosureStatus"]));
            Assert.Equal(("ACTIVATED", "HEATER ON"), ((string?)message["ETempProtection"], (string?)message["EHaterStatus"]));
            Assert.True((int)message["EUptime"]! >= 0);
            // Gamma "C" is expected as 2.6, and source "P1" from the constructor's display state
            // is expected as "Display Port".
            Assert.Equal((90, 2.6m, "FW998877", "Display Port"), ((int)message["DBrightness"]!, (decimal)message["DGammaValue"]!, (string?)message["DFirmware"], (string?)message["DSource"]));
            Assert.Null(message["Errors"]);

            // a comma-decimal locale, and display timeouts left at 0 (the port's default)
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The timeouts are saved here and restored in finally so later tests get their
            // configured values.
            var timeouts = (Program.Config.DisplayReadTimeout, Program.Config.DisplayWriteTimeout);
            (Program.Config.DisplayReadTimeout, Program.Config.DisplayWriteTimeout) = (0, 0);
            try
            {
                await MainExecService.SendDeviceStatus();
                message = NextStatus();
            }
            finally
            {
                (Program.Config.DisplayReadTimeout, Program.Config.DisplayWriteTimeout) = timeouts;
            }
            Assert.Equal((31.5, 22.1, 90), ((double)message["EInternalTemp"]!, (double)message["EIntakeTemp"]!, (int)message["DBrightness"]!));
            Assert.Null(message["Errors"]);
        }

        [Fact]
        public async Task HighInternalTemperature_SwitchesToOutOfOrderSourceAndDisablesTouch_ThenBack()
        {
            // At 48.0 the device reports out of order (StatusId 0), the display switches to source
            // "H1" shown as HDMI, and touch is disabled. At 47.9 everything returns.
            Stub.Set("ecu", new { internalTemp = 48.0 });

            var hot = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Active });

            Assert.Equal((0, "HDMI"), ((int)hot["StatusId"]!, (string?)hot["DSource"]));
            Assert.Equal(("H1", false), ((string?)Stub.Read("display")["source"], (bool)Stub.Read("touchmatrix")["enabled"]!));

            Stub.Set("ecu", new { internalTemp = 47.9 });
            var cool = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Active });

            Assert.Equal((1, "Display Port"), ((int)cool["StatusId"]!, (string?)cool["DSource"]));
            Assert.Equal(("P1", true), ((string?)Stub.Read("display")["source"], (bool)Stub.Read("touchmatrix")["enabled"]!));
        }

        [Fact]
        public async Task AutomaticDisplayOff_FollowsHolidayThenWeekdayOrWeekendWindow()
        {
            var now = DateTime.Now;
            // Gives a window bound as HH:mm at the given minutes from now. For example, At(-30) at
            // 14:10 is "13:40".
            string At(int minutes) => now.AddMinutes(minutes).ToString("HH:mm");
            // The format "d.M" gives today as, for example, "5.3" for the fifth of March.
            Program.Config.Holidays = now.ToString("d.M");

            // holiday window holds now; the weekday and weekend windows (across midnight) don't
            var off = await StatusAfter("ApplyTurnDisplayOffSettings", new { HolTimeOffFrom = At(-30), HolTimeOffTo = At(30), WdTimeOffFrom = At(30), WdTimeOffTo = At(-30), WkndTimeOffFrom = At(30), WkndTimeOffTo = At(-30) });
            Assert.Equal((0, "off"), ((int)off["DBacklightLevel"]!, (string?)Stub.Read("display")["soft"]));
            // While the display is off, the stored backlight stays at 70 so it can be restored.
            Assert.Equal(70, LocalStoreService.GetLoacalStore().BacklightLevel);

            // holiday window now elsewhere, the others hold now: the holiday's schedule still rules, display back on
            var on = await StatusAfter("ApplyTurnDisplayOffSettings", new { HolTimeOffFrom = At(30), HolTimeOffTo = At(60), WdTimeOffFrom = At(-1), WdTimeOffTo = At(-2), WkndTimeOffFrom = At(-1), WkndTimeOffTo = At(-2) });
            Assert.Equal((70, "on", 70), ((int)on["DBacklightLevel"]!, (string?)Stub.Read("display")["soft"], (int)Stub.Read("display")["backlight"]!));

            // not a holiday: today's kind of window (weekday or weekend, across midnight) holds now, the other doesn't
            Program.Config.Holidays = "";
            var weekend = now.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            var (holds, other) = ((From: At(-1), To: At(-2)), (From: At(30), To: At(60)));
            // Gives today's kind of day the window that holds now and the other kind the window
            // that does not.
            var (weekday, weekendWindow) = weekend ? (other, holds) : (holds, other);
            off = await StatusAfter("ApplyTurnDisplayOffSettings", new { WdTimeOffFrom = weekday.From, WdTimeOffTo = weekday.To, WkndTimeOffFrom = weekendWindow.From, WkndTimeOffTo = weekendWindow.To });
            Assert.Equal((0, "off", 0), ((int)off["DBacklightLevel"]!, (string?)Stub.Read("display")["soft"], (int)Stub.Read("display")["backlight"]!));
        }

        [Fact]
        public async Task AutomaticBacklight_FollowsAmbientLightBetweenStoredLimits()
        {
            // 300 lies halfway between 100 and 500, so the backlight lies halfway between 20 and
            // 80: 20 + (300 - 100) / (500 - 100) × 60 = 50.
            var settings = new { DBacklightAutomaticStatus = true, DMinAmbientLight = 100, DMaxAmbientLight = 500, DMinBacklight = 20, DMaxBacklight = 80 };
            Stub.Set("yocto", new Dictionary<string, object> { ["LIGHT1.lightSensor"] = new { currentValue = 300.0 } });

            var middle = await StatusAfter("ApplyAmbientSensorSettings", settings);
            Assert.Equal((50, 50), ((int)middle["DBacklightLevel"]!, (int)Stub.Read("display")["backlight"]!));
            Assert.Equal(50, LocalStoreService.GetLoacalStore().BacklightLevel);

            // 5000 is above DMaxAmbientLight, so the backlight is expected at its limit of 80.
            Stub.Set("yocto", new Dictionary<string, object> { ["LIGHT1.lightSensor"] = new { currentValue = 5000.0 } });
            var bright = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Active });
            Assert.Equal((80, 80), ((int)bright["DBacklightLevel"]!, (int)Stub.Read("display")["backlight"]!));
        }
    }
}
