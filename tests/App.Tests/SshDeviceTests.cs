/*
 * Tests the router reset methods and the touch matrix. Each reset must reboot only its own router,
 * and a wrong password must leave it alone. The touch matrix's enabled state must appear in the
 * status message and be switchable through ApplyDisplaySettings.
 */
using App.Services;

namespace App.Tests
{
    public class SshDeviceTests : HubTest
    {
        [Fact]
        public async Task RouterReset_RebootsOnlyItsOwnRouter()
        {
            foreach (var (router, other) in new[] { ("router1", "router2"), ("router2", "router1") })
            {
                // Reboot counts are taken before the call, so each pass checks one more on the
                // reset router and none on the other.
                var (rebooted, untouched) = ((int)Stub.Read(router)["reboots"]!, (int)Stub.Read(other)["reboots"]!);

                var (status, result) = await Call(router == "router1" ? "Router1Reset" : "Router2Reset");

                Assert.Equal((200, "OK"), (status, (string?)result));
                Assert.Equal((rebooted + 1, untouched), ((int)Stub.Read(router)["reboots"]!, (int)Stub.Read(other)["reboots"]!));
            }
        }

        [Fact]
        public async Task RouterReset_WrongPasswordAnswers500()
        {
            var reboots = (int)Stub.Read("router1")["reboots"]!;
            // Config is bound again before each test, so this wrong password does not reach other
            // tests.
            Program.Config.Router1Password = "not-the-password";

            var (status, _) = await Call("Router1Reset");

            Assert.Equal(500, status);
            // A refused login must not reboot the router.
            Assert.Equal(reboots, (int)Stub.Read("router1")["reboots"]!);
        }

        [Fact]
        public async Task StatusMessage_CarriesTouchMatrixStatus()
        {
            Stub.Set("touchmatrix", new { enabled = false });
            var disabled = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Maintenance });

            Stub.Set("touchmatrix", new { enabled = true });
            var enabled = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.Maintenance });

            // Enabled false is reported as "Disabled" and true as "Enabled".
            Assert.Equal(("Disabled", "Enabled"), ((string?)disabled["DTouchMatrixStatus"], (string?)enabled["DTouchMatrixStatus"]));
        }

        [Fact]
        public async Task ApplyDisplaySettings_SwitchesTouchMatrixOffAndOn()
        {
            var (status, result) = await Call("ApplyDisplaySettings", new { DTouchScreenStatus = "OFF" });
            // A payload with only DTouchScreenStatus answers an empty error list, so Count is 0.
            Assert.Equal((200, 0), (status, result.Count()));
            Assert.False((bool)Stub.Read("touchmatrix")["enabled"]!);

            (status, result) = await Call("ApplyDisplaySettings", new { DTouchScreenStatus = "ON" });
            Assert.Equal((200, 0), (status, result.Count()));
            Assert.True((bool)Stub.Read("touchmatrix")["enabled"]!);
        }
    }
}
