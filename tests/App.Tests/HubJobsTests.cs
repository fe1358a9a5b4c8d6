/*
 * Tests the program's own jobs. It starts the built program as a process with command-line
 * settings and checks it sends a status and stops on SIGINT. It also covers the plain direct
 * methods and their writes to the local store, the exec loop that sends status and runs a Python
 * script, and keeping a message when the hub cannot be reached.
 */
using System.Diagnostics;
using App.Services;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;

namespace App.Tests
{
    public class HubJobsTests : HubTest
    {
        [Fact]
        public void Start_ConnectsWithCommandLineSettings_SendsStatus_StopsOnCtrlC()
        {
            // Waits for exactly one message (-C 1) for up to 60 seconds (-W 60) on the device
            // kiosk-start. It is started before the program so the first status is not missed.
            using var watch = Process.Start(new ProcessStartInfo("mosquitto_sub", "-h 127.0.0.1 -t devices/kiosk-start/messages/events/# -C 1 -W 60") { RedirectStandardOutput = true })!;
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            // Command-line arguments override AppConfig's DeviceId and ConnectionString, so this
            // run uses its own device id on the same broker.
            foreach (var arg in new[] { "App.dll", "--AppConfig:DeviceId=kiosk-start", "--AppConfig:ConnectionString=HostName=127.0.0.1:1883;DeviceId=kiosk-start" }) start.ArgumentList.Add(arg);
            using var app = Process.Start(start)!;
            // Reading starts at once so the redirected output keeps draining while the program
            // runs.
            var output = app.StandardOutput.ReadToEndAsync();

            JObject message;
            bool stopped;
            try
            {
                message = JObject.Parse(watch.StandardOutput.ReadToEnd());
            }
            finally
            {
                // kill -INT sends the same signal as Ctrl-C. Doing it in finally stops the program
                // even if parsing the message fails.
                Process.Start("kill", $"-INT {app.Id}").WaitForExit();
                stopped = app.WaitForExit(30000);
                // If the program has not exited within 30 seconds, its whole process tree is
                // killed so no process outlives the test.
                if (!stopped) app.Kill(true);
            }

            Assert.True(stopped, "the program did not stop on Ctrl-C");
            Assert.Equal("kiosk-start", (string?)message["IotDeviceId"]);
            Assert.Contains("App - End", output.Result);
        }

        [Fact]
        public async Task TestMethod_AnswersWithItsName()
        {
            var (status, result) = await Call("TestMethod");

            Assert.Equal(200, status);
            Assert.Equal("Executed direct method: TestMethod", (string?)result);
        }

        [Fact]
        public async Task SetDeviceStatus_StoresStatusAndSendsOutOfOrder_RefusesMissingStatusId()
        {
            // OutOfOrder is stored as DeviceStatusId 5, while the status message reports StatusId
            // 0.
            var message = await StatusAfter("SetDeviceStatus", new { statusId = (int)MainExecService.DeviceStatus.OutOfOrder });

            Assert.Equal(5, LocalStoreService.GetLoacalStore().DeviceStatusId);
            Assert.Equal(0, (int)message["StatusId"]!);

            // The key "status" is not "statusId", so the call is refused with 500.
            var (status, result) = await Call("SetDeviceStatus", new { status = 2 });
            Assert.Equal(500, status);
            Assert.Equal("Missing statusId parameter", (string?)result);
        }

        [Fact]
        public async Task ApplyAmbientSensorSettings_StoresSettings_RefusesAutomaticWithoutMinimum()
        {
            var settings = new { DBacklightAutomaticStatus = false, DMinAmbientLight = 10, DMaxAmbientLight = 900, DMinBacklight = 5, DMaxBacklight = 95 };
            var message = await StatusAfter("ApplyAmbientSensorSettings", settings);

            var stored = LocalStoreService.GetLoacalStore().DeviceLocalSettings;
            Assert.Equal((false, 10, 900, 5, 95), (stored.DBacklightAutomaticStatus, stored.DMinAmbientLight, stored.DMaxAmbientLight, stored.DMinBacklight, stored.DMaxBacklight));
            Assert.Equal(900, (int)message["DMaxAmbientLight"]!);

            // Automatic backlight without DMinBacklight is refused. The stored settings must keep
            // DBacklightAutomaticStatus false from the first call.
            var (status, result) = await Call("ApplyAmbientSensorSettings", new { DBacklightAutomaticStatus = true, DMaxBacklight = 90, DMinAmbientLight = 1, DMaxAmbientLight = 2 });
            Assert.Equal(500, status);
            Assert.Equal("Invalid data MinBacklight is null", (string?)result);
            Assert.False(LocalStoreService.GetLoacalStore().DeviceLocalSettings.DBacklightAutomaticStatus);
        }

        [Fact]
        public async Task ApplyTurnDisplayOffSettings_StoresWindows()
        {
            // Only four of the six window times are sent. The two left out, WkndTimeOffTo and
            // HolTimeOffFrom, are stored as null.
            var (status, result) = await Call("ApplyTurnDisplayOffSettings", new { WdTimeOffFrom = "23:00", WdTimeOffTo = "05:00", WkndTimeOffFrom = "22:00", HolTimeOffTo = "06:30" });

            Assert.Equal(200, status);
            Assert.Equal("OK", (string?)result);
            var stored = LocalStoreService.GetLoacalStore().DeviceLocalSettings;
            Assert.Equal(("23:00", "05:00", "22:00", null, null, "06:30"), (stored.WdTimeOffFrom, stored.WdTimeOffTo, stored.WkndTimeOffFrom, stored.WkndTimeOffTo, stored.HolTimeOffFrom, stored.HolTimeOffTo));
        }

        [Fact]
        public async Task ExecLoop_SendsStatusMessageToHub()
        {
            using var cts = new CancellationTokenSource();
            // The loop runs in the background, and cancelling then awaiting it ends the loop
            // before the assertions.
            var loop = MainExecService.StartExecLoopAsync(cts.Token);

            var message = NextStatus();
            cts.Cancel();
            await loop;

            Assert.Equal(Program.Config.DeviceId, (string?)message["IotDeviceId"]);
            Assert.Equal(1, (int)message["StatusId"]!);
            // 25.4 is the internalTemp the HubTest constructor writes to the ecu stub.
            Assert.Equal(25.4, (double)message["EInternalTemp"]!);
            Assert.Null(message["Errors"]);
        }

        [Fact]
        public async Task ExecLoop_RunsPythonScript_StopsItAfterTimeout()
        {
            // The folder name contains a space, so the script path must reach Python intact. The
            // script writes its working directory, which must be this folder.
            var folder = Directory.CreateTempSubdirectory("python script ").FullName;
            Program.Config.PythonFile = Path.Combine(folder, "script.py");
            File.WriteAllText(Program.Config.PythonFile, "import os\nopen('ran.txt', 'w').write(os.getcwd())\n");
            using var cts = new CancellationTokenSource();
            var loop = MainExecService.StartExecLoopAsync(cts.Token);

            NextStatus();
            cts.Cancel();
            await loop;

            Assert.Equal(folder, File.ReadAllText(Path.Combine(folder, "ran.txt")));

            // a script that outlasts PythonExecTimeout is stopped, not left running
            Program.Config.PythonExecTimeout = 500;
            File.WriteAllText(Program.Config.PythonFile, "import time\ntime.sleep(2)\nopen('late.txt', 'w').write('late')\n");
            using var second = new CancellationTokenSource();
            loop = MainExecService.StartExecLoopAsync(second.Token);
            NextStatus();
            second.Cancel();
            await loop;
            await Task.Delay(2500);

            Assert.False(File.Exists(Path.Combine(folder, "late.txt")), "the timed out script kept running");
        }

        [Fact]
        public async Task SendDeviceStatus_StoresUnsentMessageWhenHubUnreachable()
        {
            var unsent = Path.Combine(AppContext.BaseDirectory, "store", "unsent_messages.txt");
            File.Delete(unsent);
            var connected = Program.DeviceClient;
            // Port 1 has no listener, so sending fails and the message has to be kept in the
            // unsent file.
            using var unreachable = DeviceClient.CreateFromConnectionString($"HostName=127.0.0.1:1;DeviceId={Program.Config.DeviceId}", TransportType.Mqtt);
            Program.DeviceClient = unreachable;
            try
            {
                await MainExecService.SendDeviceStatus("unsent-1");
            }
            finally
            {
                // Restored in finally so later tests send through the connected client.
                Program.DeviceClient = connected;
            }

            // Single requires exactly one kept line, which the Delete above makes possible.
            var stored = JObject.Parse(File.ReadAllLines(unsent).Single());
            Assert.Equal("unsent-1", (string?)stored["MsgId"]);
            Assert.Equal(Program.Config.DeviceId, (string?)stored["IotDeviceId"]);
        }
    }
}
