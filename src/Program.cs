/*
 * Starts the device process: it configures log4net, binds settings into the shared static Config,
 * opens an Azure IoT Hub DeviceClient over MQTT, registers direct methods, then runs the main exec
 * loop until Ctrl+C cancels it, and finally closes the client. Config and DeviceClient are public
 * statics that other services read directly, so they hold usable values only after Main has bound
 * Config and assigned the client. Exceptions raised inside the try block are logged and Main
 * returns. ApplicationException is logged without its stack trace, and all other exceptions with
 * it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Configuration;
using System.Text;
using App.Services;
using App.Dto;

namespace App
{
    internal class Program
    {
        private static readonly ILog _log = LogManager.GetLogger("App");

        private static TransportType _transportType = TransportType.Mqtt;

        /// <summary>
        /// Assigned inside the using block in Main, so it refers to an open client only while the
        /// exec loop runs.
        /// </summary>
        public static DeviceClient? DeviceClient;

        public static readonly AppConfig Config = new AppConfig();

        static async Task Main(string[] args)
        { 
            var xml = new System.Xml.XmlDocument(); xml.Load("./log4net.config");
            // Runs before the try block, so a missing or invalid log4net.config ends Main with an
            // unhandled exception instead of a logged one.
            log4net.Config.XmlConfigurator.Configure(LogManager.CreateRepository(System.Reflection.Assembly.GetEntryAssembly(), typeof(log4net.Repository.Hierarchy.Hierarchy)), xml["log4net"]);
            try
            {
                _log.Info("Start");

                // Later sources override earlier ones: command-line arguments win over environment
                // variables, which win over appsettings.json. The JSON file is required.
                var configuration = new ConfigurationBuilder()
                    .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                    .AddEnvironmentVariables()
                    .AddCommandLine(args)
                    .Build();

                configuration.GetSection("AppConfig").Bind(Config);
                _log.Debug($"AppConfig binded - ExecIntervalSec={Config.ExecIntervalSec}");

                // Registers the legacy code-page encodings that .NET Core leaves out by default,
                // so later Encoding lookups by code page can find them.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                using (var deviceClient = DeviceClient.CreateFromConnectionString(Config.ConnectionString, _transportType))
                {
                    DeviceClient = deviceClient;

                    _log.Debug($"DeviceClient created - TransportType={_transportType}");

                    // Returns only after DirectMethodService.Init has succeeded, so direct methods
                    // are in place before the loop starts.
                    await InitDirectMethods();

                    Console.WriteLine("Press control-C to exit.");
                    using var cts = new CancellationTokenSource();
                    // Setting Cancel keeps the process from terminating, so the loop can observe
                    // the token and return, and CloseAsync and the using blocks still run.
                    Console.CancelKeyPress += (sender, eventArgs) =>
                    {
                        eventArgs.Cancel = true;
                        cts.Cancel();
                        Console.WriteLine("Exiting...");
                    };

                    await MainExecService.StartExecLoopAsync(cts.Token);

                    await deviceClient.CloseAsync();
                }

                _log.Info("End");
            }
            catch (Exception ex)
            {
                // Passing null for ApplicationException logs only its message, while any other
                // exception is logged with its stack trace.
                _log.Error("Exception: " + ex.Message, ex is ApplicationException ? null : ex);
            }
        }

        /// <summary>
        /// Retries DirectMethodService.Init with no delay and no attempt limit while IoT Hub
        /// reports transient communication errors. A non-transient one is logged as fatal and
        /// rethrown, and other exception types pass through without being logged here.
        /// </summary>
        private static async Task InitDirectMethods()
        {
            int tryNum = 0;
            while (true)
            {
                try
                {
                    tryNum++;
                    _log.Debug($"ConnectToIotHub try {tryNum} - connecting...");
                    await DirectMethodService.Init();
                    _log.Debug($"ConnectToIotHub try {tryNum} - connected");
                    return;
                }
                catch (Microsoft.Azure.Devices.Client.Exceptions.IotHubCommunicationException exHubCom)
                {
                    if (exHubCom.IsTransient)
                    {
                        _log.Warn($"ConnectToIotHub try {tryNum} - failed: {exHubCom.Message}");
                        continue;
                    }
                    _log.Fatal($"ConnectToIotHub try {tryNum} - failed: {exHubCom.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates the folder on first use and throws ApplicationException when DebugFolder is null
        /// or empty.
        /// </summary>
        public static string GetDebugFolder()
        {
            string folder = Config.DebugFolder;
            if (string.IsNullOrEmpty(folder))
            {
                throw new ApplicationException("DebugFolder not configured");
            }
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }
    }
}
