/*
 * Registers Azure IoT Hub direct-method callbacks on the shared Program.DeviceClient and turns
 * each incoming call into a JSON reply. Init must run once the client exists, and it binds each
 * method name to a handler. Every handler follows the same shape. It logs the call, reads and
 * checks any UTF-8 JSON payload, and delegates the real work to PowerRelayService, UpsService,
 * RouterService, DisplayService or LocalStoreService/MainExecService. It then wraps the returned
 * value in DirectMethodResult and sends it back with status 200. Any exception is caught, logged
 * and returned as its message with status 500, except the test handler, which answers 400.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Azure.Devices.Client;

using log4net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using App.Dto;

namespace App.Services
{
    /// <summary>
    /// Direct methods initialization and handling.
    /// </summary>
    class DirectMethodService
    {
        /// <summary>
        /// Single logger named "DirectMethodService", shared by Init and all handlers; it records
        /// each call, its payload and its outcome.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("DirectMethodService");

        /// <summary>
        /// Envelope for every reply payload. With default Newtonsoft settings a string result of
        /// "done" serializes as {"Result":"done"}.
        /// </summary>
        public class DirectMethodResult<T>
        {
            /// <summary>
            /// A string on most paths; ApplyDisplaySettingsHandler puts a list of strings here on
            /// success.
            /// </summary>
            public T Result { get; set; }
        }

        /// <summary>
        /// Direct method names.
        /// </summary>
        public static class DirectMethod
        {
            /// <summary>
            /// Each value is a direct-method name. Init registers handlers with matching string
            /// literals rather than these constants, so editing a constant alone changes no
            /// registration.
            /// </summary>
            public const string PowerSwitch1TurnOn = "PowerSwitch1TurnOn";
            public const string PowerSwitch1TurnOff = "PowerSwitch1TurnOff";
            public const string PowerSwitch1Reset = "PowerSwitch1Reset";
            public const string PowerSwitch2TurnOn = "PowerSwitch2TurnOn";
            public const string PowerSwitch2TurnOff = "PowerSwitch2TurnOff";
            public const string PowerSwitch2Reset = "PowerSwitch2Reset";
            public const string UpsReboot = "UpsReboot";
            public const string UpsShutdown = "UpsShutdown";
            public const string UpsGroup1Reset = "UpsGroup1Reset";
            public const string UpsGroup2Reset = "UpsGroup2Reset";
            public const string Router1Reset = "Router1Reset";
            public const string Router2Reset = "Router2Reset";
            public const string ApplyDisplaySettings = "ApplyDisplaySettings";
            public const string ApplyAmbientSensorSettings = "ApplyAmbientSensorSettings";
            public const string ApplyTurnDisplayOffSettings = "ApplyTurnDisplayOffSettings";
            public const string SetDeviceStatus = "SetDeviceStatus";
        }

        /// <summary>
        /// Initialization.
        /// </summary>
        public static async Task Init()
        {
            // Registrations run one after another and each is awaited; if one throws, the later
            // names stay unbound and "Initialized" is never logged.
            await Program.DeviceClient.SetMethodHandlerAsync(
                "TestMethod", TestMehtodHandler, null);

            // All six power-switch names share one handler, which passes the method name on so
            // PowerRelayService can tell the switch and the action apart.
            await Program.DeviceClient.SetMethodHandlerAsync(
                "PowerSwitch1TurnOn", PowerSwitchGenericHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "PowerSwitch1TurnOff", PowerSwitchGenericHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "PowerSwitch1Reset", PowerSwitchGenericHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "PowerSwitch2TurnOn", PowerSwitchGenericHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "PowerSwitch2TurnOff", PowerSwitchGenericHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "PowerSwitch2Reset", PowerSwitchGenericHandler, null);

            // The UPS, router and settings methods each get their own handler, because each calls
            // a different service method with a different signature.
            await Program.DeviceClient.SetMethodHandlerAsync(
                "UpsShutdown", UpsShutdownHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "UpsGroup1Reset", UpsGroup1ResetHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "UpsGroup2Reset", UpsGroup2ResetHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "Router1Reset", Router1ResetHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "Router2Reset", Router2ResetHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "ApplyDisplaySettings", ApplyDisplaySettingsHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "ApplyAmbientSensorSettings", ApplyAmbientSensorSettingsHandler, null);

            await Program.DeviceClient.SetMethodHandlerAsync(
                "ApplyTurnDisplayOffSettings", ApplyTurnDisplayOffSettingsHandler, null);

            // Last registration. Only names bound here reach a handler in this class.
            await Program.DeviceClient.SetMethodHandlerAsync(
                "SetDeviceStatus", SetDeviceStatusHandler, null);

            // Reached only when every registration above has completed without an exception.
            _log.Debug("Initialized");
        }

        /// <summary>
        /// Echo handler: it logs the payload and returns a fixed JSON message naming the called
        /// method, with no side effects.
        /// </summary>
        private static Task<MethodResponse> TestMehtodHandler(MethodRequest methodRequest, 
            object userContext)
        {
            try
            {
                // Inside the try, so a missing or undecodable payload is reported through the
                // catch block rather than escaping to the SDK.
                var data = Encoding.UTF8.GetString(methodRequest.Data);
                _log.Debug($"TestMehtodHandler -> {methodRequest.Name}: {data}");

                // Built by string concatenation with a lowercase "result" key, unlike the
                // DirectMethodResult replies. A call to "TestMethod" gives {"result":"Executed
                // direct method: TestMethod"}.
                string resultData = "{\"result\":\"Executed direct method: " + methodRequest.Name + "\"}";

                var result = Encoding.UTF8.GetBytes(resultData);

                return Task.FromResult(new MethodResponse(result, 200));
            }
            catch(Exception ex)
            {
                _log.Error($"TestMehtodHandler -> {methodRequest.Name} failed: {ex.Message}");

                // Fixed text; the exception message appears only in the log, not in the reply.
                string resultData = "{\"result\":\"Execution failed\"}";

                var result = Encoding.UTF8.GetBytes(resultData);

                // The only handler that signals failure with 400; the others use 500.
                return Task.FromResult(new MethodResponse(result, 400));
            }
        }

        /// <summary>
        /// Shared by the six PowerSwitch names. It runs synchronously and hands the SDK an
        /// already-completed task.
        /// </summary>
        private static Task<MethodResponse> PowerSwitchGenericHandler(MethodRequest methodRequest, 
            object userContext)
        {
            try
            {
                _log.Debug($"PowerSwitchGenericHandler {methodRequest.Name}");

                // The raw method name, for example "PowerSwitch2Reset", is the only input;
                // choosing the switch and the action is left to PowerRelayService.
                string result = PowerRelayService.ExecuteDirectMethod(methodRequest.Name);

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = result
                };

                // Serialized as the envelope, not as a bare string, so callers always read the
                // "Result" property.
                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"PowerSwitchGenericHandler {methodRequest.Name} completed: {result}");

                // Task.FromResult is used because no awaiting happens here; all the relay work has
                // already finished by this point.
                return Task.FromResult(new MethodResponse(resultData, 200));
            }
            catch (Exception ex)
            {
                // Every failure, including any thrown by PowerRelayService, ends here, and the
                // caller receives the exception message as Result with status 500.
                _log.Error($"PowerSwitchGenericHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return Task.FromResult(new MethodResponse(resultData, 500));
            }
        }

        /// <summary>
        /// Awaits UpsService.UpsShutdown and returns its text. Being async, any exception from the
        /// awaited call is still caught below.
        /// </summary>
        private static async Task<MethodResponse> UpsShutdownHandler(MethodRequest methodRequest, 
            object userContext)
        {
            try
            {
                _log.Debug($"UpsShutdownHandler {methodRequest.Name}");

                // The string returned by the service becomes the reply's Result unchanged.
                string result = await UpsService.UpsShutdown();

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = result
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"UpsShutdownHandler {methodRequest.Name} completed: {result}");

                // In an async method the response is returned directly and wrapped into the task
                // by the compiler.
                return new MethodResponse(resultData, 200);
            }
            catch (Exception ex)
            {
                _log.Error($"UpsShutdownHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return new MethodResponse(resultData, 500);
            }
        }

        /// <summary>
        /// Same pattern as UpsShutdownHandler, but it calls UpsService.UpsGroup1Reset; it takes no
        /// payload.
        /// </summary>
        private static async Task<MethodResponse> UpsGroup1ResetHandler(MethodRequest methodRequest, 
            object userContext)
        {
            try
            {
                _log.Debug($"UpsGroup1ResetHandler {methodRequest.Name}");

                // Awaited, so the reply is sent only after the service call has completed or
                // thrown.
                string result = await UpsService.UpsGroup1Reset();

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = result
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"UpsGroup1ResetHandler {methodRequest.Name} completed: {result}");

                return new MethodResponse(resultData, 200);
            }
            catch (Exception ex)
            {
                _log.Error($"UpsGroup1ResetHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return new MethodResponse(resultData, 500);
            }
        }

        /// <summary>
        /// Identical to the group 1 handler except for the service call; keep the two in step when
        /// changing the reply format.
        /// </summary>
        private static async Task<MethodResponse> UpsGroup2ResetHandler(MethodRequest methodRequest,
            object userContext)
        {
            try
            {
                _log.Debug($"UpsGroup2ResetHandler {methodRequest.Name}");

                // Result text comes solely from UpsService.UpsGroup2Reset.
                string result = await UpsService.UpsGroup2Reset();

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = result
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"UpsGroup2ResetHandler {methodRequest.Name} completed: {result}");

                return new MethodResponse(resultData, 200);
            }
            catch (Exception ex)
            {
                _log.Error($"UpsGroup2ResetHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return new MethodResponse(resultData, 500);
            }
        }

        /// <summary>
        /// Synchronous handler for router 1; RouterService.Router1Reset runs to completion before
        /// the completed task is returned.
        /// </summary>
        private static Task<MethodResponse> Router1ResetHandler(MethodRequest methodRequest,
            object userContext)
        {
            try
            {
                _log.Debug($"Router1ResetHandler {methodRequest.Name}");

                // Takes no payload; the router is chosen by which handler was bound to the name.
                string result = RouterService.Router1Reset();

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = result
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"Router1ResetHandler {methodRequest.Name} completed: {result}");

                // The 200 status means only that no exception was thrown; the content of result is
                // not inspected.
                return Task.FromResult(new MethodResponse(resultData, 200));
            }
            catch (Exception ex)
            {
                _log.Error($"Router1ResetHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return Task.FromResult(new MethodResponse(resultData, 500));
            }
        }

        /// <summary>
        /// Mirror of Router1ResetHandler for router 2, with the same reply and error shapes.
        /// </summary>
        private static Task<MethodResponse> Router2ResetHandler(MethodRequest methodRequest, 
            object userContext)
        {
            try
            {
                _log.Debug($"Router2ResetHandler {methodRequest.Name}");

                // Declared with var, but assigned into a DirectMethodResult<string>, so it must
                // stay a string.
                var result = RouterService.Router2Reset();

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = result
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"Router2ResetHandler {methodRequest.Name} completed: {result}");

                return Task.FromResult(new MethodResponse(resultData, 200));
            }
            catch (Exception ex)
            {
                _log.Error($"Router2ResetHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return Task.FromResult(new MethodResponse(resultData, 500));
            }
        }

        /// <summary>
        /// Deserializes a DeviceSettingsDto from the payload, applies it through DisplayService and
        /// returns the list of applied settings.
        /// </summary>
        private static async Task<MethodResponse> ApplyDisplaySettingsHandler(MethodRequest methodRequest, 
            object userContext)
        {
            try
            {
                _log.Debug($"ApplyDisplaySettings {methodRequest.Name}");

                var data = Encoding.UTF8.GetString(methodRequest.Data);

                _log.Debug($"ApplyDisplaySettingsHandler -> {methodRequest.Name}: {data}");

                // An empty payload or the JSON literal null yields null here; malformed JSON
                // throws, and that lands in the catch with status 500.
                var deviceSettingsDto = JsonConvert.DeserializeObject<DeviceSettingsDto>(data);

                // Turns a null DTO into an exception, so an empty request gets a clear "Missing
                // device settings data" message instead of a null reference further on.
                if (deviceSettingsDto == null)
                {
                    throw new ApplicationException("Missing device settings data");
                }

                // Runs only with a non-null DTO; its returned list is what the caller sees.
                var appliedSettings = await DisplayService.ApplyDisplaySettings(deviceSettingsDto);

                // On success Result is a JSON array of strings, while the failure path below puts
                // a single string in Result. Callers must therefore accept both shapes for this
                // method.
                var resultDataDto = new DirectMethodResult<List<string>>
                {
                    Result = appliedSettings
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                // The list is serialized separately so the log shows its items rather than the
                // type name.
                _log.Debug($"ApplyDisplaySettings {methodRequest.Name} completed: " + JsonConvert.SerializeObject(appliedSettings));

                return new MethodResponse(resultData, 200);
            }
            catch (Exception ex)
            {
                _log.Error($"ApplyDisplaySettings {methodRequest.Name} failed: {ex.Message}");

                // Error reply uses the string envelope, regardless of the list type used on
                // success.
                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return new MethodResponse(resultData, 500);
            }
        }

        /// <summary>
        /// Reads a DeviceLocalSettingsDto and passes it to
        /// DisplayService.ApplyAmbientSensorSettings; the service's string result is returned.
        /// </summary>
        private static async Task<MethodResponse> ApplyAmbientSensorSettingsHandler(MethodRequest methodRequest,
            object userContext)
        {
            try
            {
                _log.Debug($"ApplyAmbientSensorSettingsHandler {methodRequest.Name}");

                var data = Encoding.UTF8.GetString(methodRequest.Data);

                _log.Debug($"ApplyAmbientSensorSettingsHandler -> {methodRequest.Name}: {data}");

                // Uses the same DTO type as ApplyTurnDisplayOffSettingsHandler; null or malformed
                // input fails as in ApplyDisplaySettingsHandler.
                var settingsDto = JsonConvert.DeserializeObject<DeviceLocalSettingsDto>(data);

                if (settingsDto == null)
                {
                    throw new ApplicationException("Missing device local settings data");
                }

                // Awaited inside the try, so an exception from the service becomes a 500 reply
                // carrying its message.
                var appliedSettings = await DisplayService.ApplyAmbientSensorSettings(settingsDto);

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = appliedSettings
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"ApplyAmbientSensorSettingsHandler {methodRequest.Name} completed: {appliedSettings}");

                return new MethodResponse(resultData, 200);
            }
            catch (Exception ex)
            {
                _log.Error($"ApplyAmbientSensorSettingsHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return new MethodResponse(resultData, 500);
            }
        }

        /// <summary>
        /// Same flow as ApplyAmbientSensorSettingsHandler, but it calls
        /// DisplayService.ApplyTurnDisplayOffSettings.
        /// </summary>
        private static async Task<MethodResponse> ApplyTurnDisplayOffSettingsHandler(MethodRequest methodRequest,
            object userContext)
        {
            try
            {
                _log.Debug($"ApplyTurnDisplayOffSettingsHandler {methodRequest.Name}");

                var data = Encoding.UTF8.GetString(methodRequest.Data);

                _log.Debug($"ApplyTurnDisplayOffSettingsHandler -> {methodRequest.Name}: {data}");

                // Null for an empty payload or JSON null, which the check below rejects.
                var settingsDto = JsonConvert.DeserializeObject<DeviceLocalSettingsDto>(data);

                if (settingsDto == null)
                {
                    throw new ApplicationException("Missing device local settings data");
                }

                // The string returned by the service is placed in Result unchanged and also
                // logged.
                var appliedSettings = await DisplayService.ApplyTurnDisplayOffSettings(settingsDto);

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = appliedSettings
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"ApplyTurnDisplayOffSettingsHandler {methodRequest.Name} completed: {appliedSettings}");

                return new MethodResponse(resultData, 200);
            }
            catch (Exception ex)
            {
                _log.Error($"ApplyTurnDisplayOffSettingsHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return new MethodResponse(resultData, 500);
            }
        }

        /// <summary>
        /// Expects a payload such as {"statusId":3}. It stores the status locally, then pushes the
        /// device status, and replies with "OK".
        /// </summary>
        private static async Task<MethodResponse> SetDeviceStatusHandler(MethodRequest methodRequest,
            object userContext)
        {
            try
            {
                var data = Encoding.UTF8.GetString(methodRequest.Data);

                _log.Debug($"SetDeviceStatusHandler -> {methodRequest.Name}: {data}");

                // JObject.Parse throws when the payload is not a JSON object (for example an array
                // or an empty string), giving a 500 reply.
                var obj = JObject.Parse(data);

                // SelectToken returns null when the property is absent, and ?. then leaves
                // statusId null. A value that cannot be converted to int throws instead.
                int? statusId = obj.SelectToken("statusId")?.Value<int>();

                // A payload without statusId is rejected before anything is stored.
                if(!statusId.HasValue)
                {
                    throw new ApplicationException("Missing statusId parameter");
                }

                // Stored before sending, so the send below runs after the new status is in place.
                // If the send then fails, the status stays stored even though the caller gets 500.
                LocalStoreService.SetStatus(statusId.Value);

                // Called with null; the reply is sent only after this await completes.
                await MainExecService.SendDeviceStatus(null);

                // Fixed "OK": the reply carries neither the stored status nor anything from the
                // send.
                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = "OK"
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                _log.Debug($"SetDeviceStatusHandler {methodRequest.Name} completed");

                return new MethodResponse(resultData, 200);
            }
            catch (Exception ex)
            {
                // Failures from parsing, from storing or from sending all end here, so the message
                // is the only way to tell them apart.
                _log.Error($"SetDeviceStatusHandler {methodRequest.Name} failed: {ex.Message}");

                var resultDataDto = new DirectMethodResult<string>
                {
                    Result = ex.Message
                };

                var resultJson = JsonConvert.SerializeObject(resultDataDto);

                var resultData = Encoding.UTF8.GetBytes(resultJson);

                return new MethodResponse(resultData, 500);
            }
        }
    }
}
