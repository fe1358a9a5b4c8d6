/*
 * Tests direct methods that act on the relay board, the UPS and the Yoctopuce sensors, all of
 * which are reached over HTTP. Each test sets stub state with Stub.Set, calls a method through
 * HubTest.Call and then checks the answered status and result. It also checks the stub's state
 * file or the status message that follows.
 */
using App.Services;

namespace App.Tests
{
    public class HttpDeviceTests : HubTest
    {
        [Fact]
        public async Task PowerSwitchMethods_SwitchTheirRelay_ResetComesBackOn()
        {
            // Both relays start ON. The 2-second wait after each Reset is longer than the 1-second
            // pulseSeconds set here.
            Stub.Set("relay", new { Relay1 = "ON", Relay2 = "ON", pulseSeconds = 1 });

            foreach (var relay in new[] { 1, 2 })
            {
                // Names the relay that must stay untouched: relay 1 gives Relay2 and relay 2 gives
                // Relay1.
                var other = $"Relay{3 - relay}";
                Assert.Equal((200, "OFF"), await Switch($"PowerSwitch{relay}TurnOff"));
                // Only the switched relay may go OFF, while the other keeps reading ON.
                Assert.Equal(("OFF", "ON"), ((string?)Stub.Read("relay")[$"Relay{relay}"], (string?)Stub.Read("relay")[other]));
                Assert.Equal((200, "ON"), await Switch($"PowerSwitch{relay}TurnOn"));
                Assert.Equal((200, "OFF"), await Switch($"PowerSwitch{relay}Reset"));
                await Task.Delay(2000);
                Assert.Equal("ON", (string?)Stub.Read("relay")[$"Relay{relay}"]);
            }

            // Wraps Call so each step compares the status and the result text as one tuple.
            static async Task<(int, string?)> Switch(string method)
            {
                var (status, result) = await Call(method);
                return (status, (string?)result);
            }
        }

        [Fact]
        public async Task UpsShutdown_PowersDownBothGroups()
        {
            // The snapshot is taken before the call so each supplier's powerDowns count can be
            // compared by difference.
            var before = Stub.Read("ups")["suppliers"]!;

            var (status, result) = await Call("UpsShutdown");

            Assert.Equal((200, "OK"), (status, (string?)result));
            var after = Stub.Read("ups")["suppliers"]!;
            // Shutdown turns off suppliers "2" and "3" and counts one power-down on each, while
            // supplier "1" must come out byte-for-byte the same.
            Assert.Equal(("off", "off"), ((string?)after["2"]!["state"], (string?)after["3"]!["state"]));
            Assert.Equal((int)before["2"]!["powerDowns"]! + 1, (int)after["2"]!["powerDowns"]!);
            Assert.Equal((int)before["3"]!["powerDowns"]! + 1, (int)after["3"]!["powerDowns"]!);
            Assert.Equal(before["1"]!.ToString(), after["1"]!.ToString());
        }

        [Fact]
        public async Task UpsGroupReset_CyclesOnlyItsOwnGroup_ReportsRejectedCycle()
        {
            // Group 1 maps to supplier "2" and group 2 to supplier "3". Each pass checks that only
            // that supplier's powerCycles grows by one and that the other is unchanged.
            foreach (var (group, supplier, other) in new[] { (1, "2", "3"), (2, "3", "2") })
            {
                var before = Stub.Read("ups")["suppliers"]!;

                Assert.Equal(200, (await Call($"UpsGroup{group}Reset")).Status);

                var after = Stub.Read("ups")["suppliers"]!;
                Assert.Equal((int)before[supplier]!["powerCycles"]! + 1, (int)after[supplier]!["powerCycles"]!);
                Assert.Equal(before[other]!.ToString(), after[other]!.ToString());
            }

            // With rejectActions set, the UPS answers 409. The method reports this as status 500
            // with the HTTP error text. The HubTest constructor resets rejectActions for the next
            // test.
            Stub.Set("ups", new { rejectActions = true });
            var (status, result) = await Call("UpsGroup1Reset");
            Assert.Equal((500, "Ups api call error: Response status code does not indicate success: 409 (Conflict)."), (status, (string?)result));
        }

        [Fact]
        public async Task Ups_RefusesUnknownCredential()
        {
            var before = Stub.Read("ups")["suppliers"]!.ToString();
            // The wrong password lasts only for this test, because the HubTest constructor binds
            // appsettings.json again before each test.
            Program.Config.UpsPassword = "not-the-password";

            var (status, result) = await Call("UpsShutdown");

            Assert.Equal(500, status);
            Assert.Equal("Ups authentication failed: Ups api call error: Response status code does not indicate success: 401 (Unauthorized).", (string?)result);
            // A failed login must leave every supplier's state as it was.
            Assert.Equal(before, Stub.Read("ups")["suppliers"]!.ToString());
        }

        [Fact]
        public async Task StatusMessage_CarriesRelayUpsAndSensorReadings()
        {
            Stub.Set("relay", new { Relay1 = "OFF", Relay2 = "ON" });
            // The voltage of 231.6 is expected back as a whole number, 232.
            Stub.Set("ups", new { activePower = 240, voltage = 231.6, health = "Replace", remainingTime = 900 });
            // Each key is a Yoctopuce function id as read by YAPI.ReadFunction.
            Stub.Set("yocto", new Dictionary<string, object>
            {
                ["LIQUID1.anButton1"] = new { calibratedValue = 420 },
                ["LIGHT1.lightSensor"] = new { currentValue = 123.6 }
            });

            var message = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Active });

            Assert.Equal(("OFF", "ON"), ((string?)message["RReley1Status"], (string?)message["RReley2Status"]));
            Assert.Equal(("Online", 240, 232), ((string?)message["UStatus"], (int)message["UOuputPower"]!, (int)message["UInputVoltage"]!));
            Assert.Equal(("Replace", 900), ((string?)message["UBatteryStatus"], (int)message["UBatteryRemaining"]!));
            // The analog input's calibratedValue is reported as EHumidity, and the light level
            // 123.6 is reported as DAmbientLight 124.
            Assert.Equal((420, 124), ((int)message["EHumidity"]!, (int)message["DAmbientLight"]!));
            Assert.Null(message["Errors"]);
        }

        [Fact]
        public async Task UpsOnBattery_IsOutOfOrderUnlessMaintenance()
        {
            // A UPS on battery gives StatusId 0 while the requested status is Active, but 1 under
            // Maintenance.
            Stub.Set("ups", new { mode = "On Battery" });

            var active = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Active });
            var maintenance = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Maintenance });

            Assert.Equal(("On Battery", 0), ((string?)active["UStatus"], (int)active["StatusId"]!));
            Assert.Equal(1, (int)maintenance["StatusId"]!);
        }
    }
}
