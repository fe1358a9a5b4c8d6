using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using App;
using App.Services;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Configuration;
using MQTTnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    /// <summary>
    /// The program joined as Program.Main joins it (settings, DeviceClient, direct methods), and an operator
    /// on the hub stand-in who calls direct methods and reads the status messages. Started by stubs/start.sh.
    /// </summary>
    public abstract class HubTest
    {
        private static readonly IMqttClient Operator = new MqttClientFactory().CreateMqttClient();
        /// <summary>
        /// Pending direct-method calls keyed by $rid. An entry is removed when its answer arrives.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<(int, JToken)>> Calls = new();
        /// <summary>
        /// Every message that is not a method response, in arrival order.
        /// </summary>
        private static readonly BlockingCollection<JObject> Events = new();
        /// <summary>
        /// StartAsync runs for the first test only, and later constructors wait on the same task.
        /// </summary>
        private static readonly Lazy<Task> Started = new(StartAsync);

        protected HubTest()
        {
            // Removes the stored status and settings so values saved by one test do not carry into
            // the next.
            File.Delete(Program.Config.LocalStoreFilePath);
            // the binder adds to lists that already exist: clear them so each test has appsettings.json's commands
            Program.Config.ExecDisplayCommands = Program.Config.ExecOutOfOrderDisplayCommand = Program.Config.ExecNormalStatusDisplayCommand = null!;
            // Binds onto the existing config object, overwriting what a previous test changed,
            // such as passwords or PythonExecTimeout.
            new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("AppConfig").Bind(Program.Config);
            Stub.Set("ecu", new { internalTemp = 25.4 });
            Stub.Set("ups", new { mode = "Online", rejectActions = false });
            Stub.Set("display", new { source = "P1", backlight = 70 });
            Stub.Set("touchmatrix", new { enabled = true });
            // Waits for the connection only after the stub files are reset, so the first status
            // reading sees the reset state.
            Started.Value.Wait();
            // Drops messages left over from earlier tests or from startup.
            while (Events.TryTake(out _)) { }
        }

        private static async Task StartAsync()
        {
            Program.DeviceClient = DeviceClient.CreateFromConnectionString(Program.Config.ConnectionString, TransportType.Mqtt);
            await DirectMethodService.Init();

            Operator.ApplicationMessageReceivedAsync += e =>
            {
                var topic = e.ApplicationMessage.Topic;
                var body = JToken.Parse(Encoding.UTF8.GetString(e.ApplicationMessage.Payload.ToArray()));
                // Answers arrive on $iothub/methods/res/{status}/?$rid={rid}. For
                // "$iothub/methods/res/200/?$rid=ab12", Split('/')[3] is "200" and the text after
                // the 5 characters of "$rid=" is "ab12".
                if (topic.StartsWith("$iothub/methods/res/"))
                {
                    var status = int.Parse(topic.Split('/')[3]);
                    var rid = topic.Substring(topic.IndexOf("$rid=") + 5);
                    // An answer whose rid is no longer pending is ignored.
                    if (Calls.TryRemove(rid, out var call)) call.SetResult((status, body));
                }
                else
                {
                    // Event bodies are cast to JObject, so each status message must be a JSON
                    // object.
                    Events.Add((JObject)body);
                }
                return Task.CompletedTask;
            };
            await Operator.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).WithClientId("operator").Build());
            await Operator.SubscribeAsync("$iothub/methods/res/#");
            await Operator.SubscribeAsync($"devices/{Program.Config.DeviceId}/messages/events/#");
        }

        /// <summary>Calls a direct method as the hub does; answers its status and its JSON Result.</summary>
        protected static async Task<(int Status, JToken Result)> Call(string method, object? payload = null)
        {
            // The format "N" gives 32 hex digits with no dashes, which keeps the topic's query
            // part plain.
            var rid = Guid.NewGuid().ToString("N");
            // The call is registered before publishing so that an answer arriving at once still
            // finds its entry.
            var call = Calls[rid] = new TaskCompletionSource<(int, JToken)>();
            await Operator.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic($"$iothub/methods/POST/{method}/?$rid={rid}")
                .WithPayload(JToken.FromObject(payload ?? new { }).ToString()).Build());
            // Throws TimeoutException after 60 seconds without an answer, and the entry then stays
            // in Calls.
            var (status, body) = await call.Task.WaitAsync(TimeSpan.FromSeconds(60));
            // Picks the Result property in any letter case, or else the whole body.
            return (status, ((JObject)body).GetValue("Result", StringComparison.OrdinalIgnoreCase) ?? body);
        }

        /// <summary>The next status message that reaches the hub.</summary>
        protected static JObject NextStatus()
        {
            // Fails the test if no message arrives within 30 seconds.
            Assert.True(Events.TryTake(out var message, TimeSpan.FromSeconds(30)), "no status message reached the hub");
            return message!;
        }

        /// <summary>The status message that a direct method sends before it answers.</summary>
        protected static async Task<JObject> StatusAfter(string method, object? payload = null)
        {
            // Empties the queue first so the message returned is one sent after this call.
            while (Events.TryTake(out _)) { }
            var (status, result) = await Call(method, payload);
            // A non-200 answer fails the test with the method's result text as the message.
            Assert.True(status == 200, result.ToString());
            return NextStatus();
        }
    }

    /// <summary>State of the device stand-ins: the JSON files they re-read (stubs/stub_state.py).</summary>
    public static class Stub
    {
        private const string RunDir = "/tmp/kiosk-stubs";

        public static JObject Read(string device)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(RunDir, device + ".json")));
        }

        public static void Set(string device, object changes)
        {
            var state = Read(device);
            // Nested objects are merged key by key, while arrays such as fans are replaced whole.
            state.Merge(JObject.FromObject(changes), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            // Writes to a side file and renames it over the state file instead of writing in
            // place, so a reader never meets a half-written file.
            var tmp = Path.Combine(RunDir, device + ".json.test");
            File.WriteAllText(tmp, state.ToString());
            File.Move(tmp, Path.Combine(RunDir, device + ".json"), true);
        }
    }
}
