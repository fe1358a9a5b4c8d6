/*
 * Reads and changes the enabled state of a touch matrix device by running configured command
 * strings over SSH on the configured host. The output is judged by searching it for fixed phrases.
 * ExecuteCmd opens a new connection for each command and holds one static lock for the whole
 * session, so commands from different threads run one at a time. Status results go either into a
 * dto field or into a nullable bool. SetEnabled reports failure by returning a message, and
 * returns null on success.
 */
using App.Dto;
using log4net;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;

namespace App.Services
{
    internal class TouchMatrixService
    {
        static readonly ILog _log = LogManager.GetLogger("TouchMatrixService");
        /// <summary>
        /// Serialises every SSH session to the device within this process.
        /// </summary>
        static readonly object _locker = new object();

        /// <summary>
        /// Both phrases are matched case-insensitively anywhere in the command output.
        /// </summary>
        private const string EnabledStatusText = "Driver is running";
        private const string DisabledStatusText = "Device is disabled";

        /// <summary>
        /// The enabled phrase is checked first, so output containing both phrases counts as
        /// Enabled. Output matching neither sets "Unknown" and then throws, so the raw output is
        /// also recorded in the dto's errors.
        /// </summary>
        public static void GetZenrovexData(ZenrovexAllDataDto dto)
        {
            try
            {
                if (string.IsNullOrEmpty(Program.Config.TouchMatrixIp))
                {
                    throw new ApplicationException($"TouchMatrixIp not configured");
                }

                string result = ExecuteCmd(Program.Config.TouchMatrixStatus);
                if (result.Contains(EnabledStatusText, StringComparison.OrdinalIgnoreCase))
                {
                    dto.DTouchMatrixStatus = "Enabled";
                }
                else if (result.Contains(DisabledStatusText, StringComparison.OrdinalIgnoreCase))
                {
                    dto.DTouchMatrixStatus = "Disabled";
                }
                else
                {
                    dto.DTouchMatrixStatus = "Unknown";
                    throw new ApplicationException("Unknown: " + result);
                }
            }
            catch (Exception x)
            {
                _log.Error($"GetZenrovexData - error: {x.Message}");
                dto.AddError($"Touch matrix - {x.Message}");
            }
        }


        /// <summary>
        /// Returns true or false for a recognised status. Null covers unrecognised output, a
        /// missing address and any SSH failure alike, so the caller cannot tell these apart.
        /// </summary>
        public static bool? IsTouchMatrixEnabled()
        {
            try
            {
                if (string.IsNullOrEmpty(Program.Config.TouchMatrixIp))
                {
                    throw new ApplicationException($"TouchMatrixIp not configured");
                }

                string result = ExecuteCmd(Program.Config.TouchMatrixStatus);
                if (result.Contains(EnabledStatusText, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else if (result.Contains(DisabledStatusText, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception x)
            {
                _log.Error($"GetTouchMatrixStatus - error: {x.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sends the configured enable or disable command and checks the output for a "1 device(s)
        /// enabled" or "1 device(s) disabled" confirmation. For example, enabling with output "1
        /// device(s) disabled" fails with "unexpected result - 1 device(s) disabled". A failure is
        /// returned as a message and, when eventDto is given, is also added to its errors.
        /// </summary>
        public static string SetEnabled(bool enabled, ZenrovexAllDataDto eventDto = null)
        {
            try
            {
                _log.Debug($"SetEnabled = {enabled}");

                if (string.IsNullOrEmpty(Program.Config.TouchMatrixIp))
                {
                    throw new ApplicationException($"TouchMatrixIp not configured");
                }

                string cmd = enabled ? Program.Config.TouchMatrixEnable : Program.Config.TouchMatrixDisable;

                string result = ExecuteCmd(cmd);
                if (enabled && !result.Contains("1 device(s) enabled", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApplicationException("unexpected result - " + result);
                }
                else if (!enabled && !result.Contains("1 device(s) disabled", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApplicationException("unexpected result - " + result);
                }
            }
            catch (Exception x)
            {
                // A stack trace is logged only for exceptions that are not ApplicationException.
                _log.Error($"SetEnabled - error: {x.Message}", x is ApplicationException ? null : x);
                if (eventDto != null) eventDto.AddError($"Touch matrix enable({enabled}) - {x.Message}");
                return $"Touch matrix enable({enabled}) - {x.Message}";
            }
            return null;
        }

        /// <summary>
        /// Reads the connection settings from config on every call and returns the command's
        /// standard output text.
        /// </summary>
        static string ExecuteCmd(string cmd)
        {
            string ip = Program.Config.TouchMatrixIp;
            int port = Program.Config.TouchMatrixPort;
            string username = Program.Config.TouchMatrixUsername;
            string password = Program.Config.TouchMatrixPassword;
            _log.Debug($"ExecuteCmd ip=[{ip}] port=[{port}] username=[{username}] password length=[{password?.Length}] SshCmdTimeoutSeconds=[{Program.Config.SshCmdTimeoutSeconds}]: {cmd}");

            try
            {
                if (string.IsNullOrEmpty(ip))
                {
                    throw new ApplicationException($"Ip not configured");
                }

                // The lock covers connect, execute and disconnect, so a slow device holds up other
                // callers for up to the command timeout.
                lock (_locker)
                {
                    using (var client = new SshClient(ip, port, username, password))
                    {
                        // Connect is outside the inner try, so connect and authentication failures
                        // are not wrapped and reach the outer catch unchanged.
                        client.Connect();
                        _log.Debug("SshClient connected");


                        try
                        {
                            using var command = client.CreateCommand(cmd);
                            // When SshCmdTimeoutSeconds is null, the library's default command
                            // timeout stays in effect.
                            if (Program.Config.SshCmdTimeoutSeconds != null)
                            {
                                command.CommandTimeout = TimeSpan.FromSeconds((double)Program.Config.SshCmdTimeoutSeconds);
                            }
                            // Execute returns standard output only. Standard error is read
                            // separately below and is only logged as a warning; it never fails the
                            // call.
                            var result = command.Execute();
                            using (var reader = new System.IO.StreamReader(command.ExtendedOutputStream))
                            {
                                string ext = reader.ReadToEnd();
                                if (!string.IsNullOrEmpty(ext))
                                {
                                    _log.Warn($"ExecuteCmd [{cmd}] ExtendedOutputStream: {ext}");
                                }
                            }
                            _log.Debug($"ExecuteCmd [{cmd}] ExitStatus: [{command.ExitStatus}] result: {result}");
                            // The connection is disconnected explicitly only on success; on error,
                            // disposing the client ends the connection.
                            client.Disconnect();
                            return result;
                        }
                        catch (SshOperationTimeoutException timeout)
                        {
                            _log.Error($"ExecuteCmd [{cmd}] timeout: " + timeout.Message);
                            // Timeouts and other execution errors are rethrown as
                            // ApplicationException with the message only, and callers log these
                            // without a stack trace.
                            throw new ApplicationException("Executing ssh command timeout: " + timeout.Message);
                        }
                        catch (Exception x)
                        {
                            _log.Error($"ExecuteCmd [{cmd}] error: {x.Message}", x);
                            throw new ApplicationException("Executing ssh command error: " + x.Message);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Only unwrapped exceptions, such as connect failures, are logged here, because
                // the wrapped ones were already logged above.
                if (x is not ApplicationException) _log.Error($"ExecuteCmd exception: " + x.Message, x);
                throw;
            }
        }
    }
}
