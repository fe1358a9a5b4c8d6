// Stand-in for Microsoft.Azure.Devices.Client (the Azure IoT Hub device SDK, not served by the package registry).
// Only the members the program calls, speaking MQTT (through MQTTnet) on the IoT Hub's device topics:
// direct methods on $iothub/methods/POST/{name}/?$rid={id}, answers on $iothub/methods/res/{status}/?$rid={id},
// telemetry on devices/{DeviceId}/messages/events/{properties}.
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Azure.Devices.Client.Exceptions;
using MQTTnet;

namespace Microsoft.Azure.Devices.Client
{
    /// <summary>
    /// Imitates the IoT Hub device client over MQTT. The connection string gives the host, port and
    /// device id. Method handlers are kept in a dictionary, and the first handler registration or
    /// send connects and subscribes to every method topic. Incoming calls are answered on a
    /// response topic. Only Mqtt is offered here, unlike the real enum's several transports.
    /// </summary>
    public enum TransportType
    {
        Mqtt
    }

    public delegate Task<MethodResponse> MethodCallback(MethodRequest methodRequest, object? userContext);

    public class MethodRequest
    {
        public MethodRequest(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public byte[] Data { get; }
    }

    public class MethodResponse
    {
        public MethodResponse(byte[] result, int status)
        {
            Result = result;
            Status = status;
        }

        public byte[] Result { get; }
        public int Status { get; }
    }

    public class Message
    {
        public Message(byte[] body)
        {
            Body = body;
        }

        public byte[] Body { get; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class DeviceClient : IDisposable
    {
        private const string MethodTopicPrefix = "$iothub/methods/POST/";
        private static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(3);

        private readonly string _host;
        private readonly int _port;
        private readonly string _deviceId;
        private readonly IMqttClient _mqtt;
        private readonly SemaphoreSlim _connectLock = new(1, 1);
        private readonly ConcurrentDictionary<string, (MethodCallback Handler, object? Context)> _methods = new();

        private DeviceClient(string host, int port, string deviceId)
        {
            _host = host;
            _port = port;
            _deviceId = deviceId;
            _mqtt = new MqttClientFactory().CreateMqttClient();
            _mqtt.ApplicationMessageReceivedAsync += e =>
            {
                var topic = e.ApplicationMessage.Topic;
                var data = e.ApplicationMessage.Payload.ToArray();
                _ = Task.Run(() => OnMethodCallAsync(topic, data));
                return Task.CompletedTask;
            };
        }

        /// <summary>HostName=host[:port];DeviceId=id;SharedAccessKey=...</summary>
        public static DeviceClient CreateFromConnectionString(string connectionString, TransportType transportType)
        {
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : "", StringComparer.OrdinalIgnoreCase);
            if (!parts.TryGetValue("HostName", out var hostName) || !parts.TryGetValue("DeviceId", out var deviceId))
            {
                throw new FormatException("The connection string needs HostName and DeviceId");
            }
            var hostPort = hostName.Split(':');
            // When HostName has no port, this connects to 1883 with plain MQTT; the real client
            // reaches IoT Hub over TLS on port 8883.
            return new DeviceClient(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 1883, deviceId);
        }

        public async Task SetMethodHandlerAsync(string methodName, MethodCallback methodHandler, object? userContext)
        {
            _methods[methodName] = (methodHandler, userContext);
            await EnsureConnectedAsync();
        }

        public async Task SendEventAsync(Message message)
        {
            await EnsureConnectedAsync();
            var properties = string.Join("&", message.Properties.Select(p => $"{WebUtility.UrlEncode(p.Key)}={WebUtility.UrlEncode(p.Value)}"));
            await PublishAsync($"devices/{_deviceId}/messages/events/{properties}", message.Body);
        }

        public async Task CloseAsync()
        {
            if (_mqtt.IsConnected)
            {
                await _mqtt.DisconnectAsync();
            }
        }

        public void Dispose()
        {
            _mqtt.Dispose();
            _connectLock.Dispose();
        }

        private async Task EnsureConnectedAsync()
        {
            await _connectLock.WaitAsync();
            try
            {
                if (_mqtt.IsConnected)
                {
                    return;
                }
                // The SharedAccessKey is never read, and no credentials or TLS are set here,
                // unlike the real client, which authenticates the device with a token signed by
                // that key.
                var options = new MqttClientOptionsBuilder().WithTcpServer(_host, _port).WithClientId(_deviceId).Build();
                try
                {
                    await _mqtt.ConnectAsync(options);
                    await _mqtt.SubscribeAsync(MethodTopicPrefix + "#");
                }
                catch (Exception ex)
                {
                    // The real client retries inside before it gives up; pause so that callers' retry loops don't spin.
                    await Task.Delay(RetryPause);
                    throw new IotHubCommunicationException($"Cannot reach the IoT Hub at {_host}:{_port}: {ex.Message}", ex);
                }
            }
            finally
            {
                _connectLock.Release();
            }
        }

        private async Task OnMethodCallAsync(string topic, byte[] data)
        {
            // $iothub/methods/POST/{method name}/?$rid={request id}
            if (!topic.StartsWith(MethodTopicPrefix))
            {
                return;
            }
            var rest = topic.Substring(MethodTopicPrefix.Length);
            var slash = rest.IndexOf('/');
            var name = slash < 0 ? rest : rest.Substring(0, slash);
            var ridAt = rest.IndexOf("$rid=", StringComparison.Ordinal);
            var rid = ridAt < 0 ? "" : rest.Substring(ridAt + 5);

            MethodResponse response;
            if (_methods.TryGetValue(name, out var method))
            {
                try
                {
                    response = await method.Handler(new MethodRequest(name, data), method.Context);
                }
                catch (Exception ex)
                {
                    response = new MethodResponse(JsonSerializer.SerializeToUtf8Bytes(new { message = ex.Message }), 500);
                }
            }
            else
            {
                response = new MethodResponse(JsonSerializer.SerializeToUtf8Bytes(new { message = $"Method {name} not implemented" }), 501);
            }
            await PublishAsync($"$iothub/methods/res/{response.Status}/?$rid={rid}", response.Result);
        }

        private Task PublishAsync(string topic, byte[] payload)
        {
            return _mqtt.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build());
        }
    }
}

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    public class IotHubCommunicationException : Exception
    {
        public IotHubCommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public bool IsTransient => true;
    }
}
