/*
 * Reboots one of two routers by opening an SSH session with that router's configured address, port
 * and credentials and sending "/system reboot". It returns "OK" once the command has been sent. A
 * missing address and any connect failure are logged and rethrown to the caller.
 */
using App.Dto;
using log4net;
using Renci.SshNet;
using System;

namespace App.Services
{
    internal class RouterService
    {
        static readonly ILog _log = LogManager.GetLogger("RouterService");
        public static void GetZenrovexData(ZenrovexAllDataDto dto)
        {
        }

        public static string Router1Reset()
        {
            return RouterReset(Program.Config.Router1Ip,
                Program.Config.Router1Port,
                Program.Config.Router1Username,
                Program.Config.Router1Password);
        }

        public static string Router2Reset()
        {
            return RouterReset(Program.Config.Router2Ip,
                Program.Config.Router2Port,
                Program.Config.Router2Username,
                Program.Config.Router2Password);
        }

        /// <summary>
        /// The password is logged only by its length.
        /// </summary>
        static string RouterReset(string ip, int port, string username, string password)
        {
            _log.Debug($"RouterReset ip=[{ip}] port=[{port}] username=[{username}] password length=[{password?.Length}]");

            try
            {
                // An empty address fails before any network activity; as an ApplicationException
                // it is logged without a stack trace.
                if (string.IsNullOrEmpty(ip))
                {
                    throw new ApplicationException($"Ip not configured");
                }

                using (var client = new SshClient(ip, port, username, password))
                {
                    client.Connect();
                    _log.Debug("SshClient connected");

                    try
                    {
                        try
                        {
                            // Any exception from the reboot command is ignored, so "OK" means the
                            // command was sent, not that the router has finished rebooting.
                            client.RunCommand("/system reboot");
                        }
                        catch (Exception)
                        {
                            //reboot command will stall waiting for router to terminate the connection
                        }
                    }
                    finally
                    {
                        _log.Debug("Executed: /system reboot");
                    }
                    client.Disconnect();
                }
                return "OK";
            }
            catch (Exception x)
            {
                // A stack trace is attached only for exceptions that are not ApplicationException,
                // for example socket or authentication failures from Connect.
                _log.Error($"RouterReset ip=[{ip}] url=[{username}] error: {x.Message}", x is ApplicationException ? null : x);
                // A bare throw rethrows the original exception with its stack intact.
                throw;
            }
        }
    }
}
