/*
 * Reads the on/off state of two relays from an XML status document loaded from the configured
 * relay status URL. It also switches a relay by loading that same URL with a command query string
 * and reading back the changed relay's state from the response. Status reads record failures on
 * the dto and do not throw. Command execution rethrows every failure as ApplicationException
 * carrying the method name. Both paths share the two node readers, which wrap their own errors, so
 * messages can nest.
 */
using App.Dto;
using log4net;
using System;
using System.IO;
using System.Xml;

namespace App.Services
{
    internal class PowerRelayService
    {
        /// <summary>
        /// One logger shared by all the static methods of this class.
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger("PowerRelayService");

        /// <summary>
        /// Fills both relay fields on the dto, or logs the failure and adds it to the dto's errors
        /// so the caller can go on gathering other data. If relay 1 is read and relay 2 then fails,
        /// RReley1Status keeps its value.
        /// </summary>
        public static void GetZenrovexData(ZenrovexAllDataDto dto)
        {
            try
            {
                if (string.IsNullOrEmpty(Program.Config.RelayStatusUrl))
                {
                    throw new ApplicationException($"RelayStatusUrl not configured");
                }
                XmlDocument xmlDoc = new XmlDocument();
                // XmlDocument.Load treats the string as a URI, so this performs the request and
                // parses the response in one step; network and XML parse errors both land in the
                // catch.
                xmlDoc.Load(Program.Config.RelayStatusUrl);
                dto.RReley1Status = GetRelay1Status(xmlDoc);
                dto.RReley2Status = GetRelay2Status(xmlDoc);
            }
            catch (Exception x)
            {
                _log.Error($"GetZenrovexData - error: {x.Message}");
                dto.AddError($"Relay - {x.Message}");
            }
        }

        /// <summary>
        /// Maps the method name to a relay index and a query command; an unknown name throws before
        /// any request is made. The returned string is the inner text of the switched relay's node
        /// in the response document.
        /// </summary>
        public static string ExecuteDirectMethod(string method)
        {
            try
            {
                int index;
                string cmd;
                switch (method)
                {
                    case "PowerSwitch1TurnOn":
                        index = 1;
                        cmd = "r1=1"; // turn relay on
                        break;
                    case "PowerSwitch1TurnOff":
                        index = 1;
                        cmd = "r1=0"; // Turn relay off
                        break;
                    case "PowerSwitch1Reset":
                        index = 1;
                        cmd = "pl1=1"; // Turn off then back on after pl1 time
                        break;

                    case "PowerSwitch2TurnOn":
                        index = 2;
                        cmd = "r2=1"; // turn relay on
                        break;
                    case "PowerSwitch2TurnOff":
                        index = 2;
                        cmd = "r2=0"; // Turn relay off
                        break;
                    case "PowerSwitch2Reset":
                        index = 2;
                        cmd = "pl2=1"; // Turn off then back on after pl2 time
                        break;

                    default:
                        throw new ApplicationException("Unknown power switch method");
                }

                XmlDocument xmlDoc = new XmlDocument();
                // For PowerSwitch2TurnOff this builds "<RelayStatusUrl>?r2=0", so the device
                // answers the command with the same status document a plain status read returns.
                string url = Program.Config.RelayStatusUrl + "?" + cmd;
                _log.Debug($"ExecuteDirectMethod({method}): {url}");
                xmlDoc.Load(url);

                string status = index == 1 ? GetRelay1Status(xmlDoc) : GetRelay2Status(xmlDoc);
                _log.Debug($"ExecuteDirectMethod({method}) success: {status}");
                return status;
            }
            catch (Exception x)
            {
                _log.Error($"Execute [{method}] error: {x.Message}");
                // Failures from the helpers arrive already wrapped, giving messages such as
                // "Execute [PowerSwitch1Reset] error: GetRelay1Status error: Relay1 node not
                // found".
                throw new ApplicationException($"Execute [{method}] error: {x.Message}");
            }
        }

        /// <summary>
        /// The XPath finds a Monitor element at any depth and takes the first Relay1 child. A
        /// missing node and any XPath error are both rethrown as ApplicationException with this
        /// method's prefix.
        /// </summary>
        private static string GetRelay1Status(XmlDocument xmlDoc)
        {
            try
            {
                XmlNode n = xmlDoc.SelectSingleNode("//Monitor/Relay1");
                if (n == null)
                {
                    throw new ApplicationException("Relay1 node not found");
                }

                return n.InnerText;
            }
            catch (Exception x)
            {
                _log.Error($"GetRelay1Status error: {x.Message}");
                throw new ApplicationException($"GetRelay1Status error: {x.Message}");
            }
        }

        /// <summary>
        /// Same lookup as GetRelay1Status, but for the Relay2 node under Monitor.
        /// </summary>
        private static string GetRelay2Status(XmlDocument xmlDoc)
        {
            try
            {
                XmlNode n = xmlDoc.SelectSingleNode("//Monitor/Relay2");
                if (n == null)
                {
                    throw new ApplicationException("Relay2 node not found");
                }

                return n.InnerText;
            }
            catch (Exception x)
            {
                _log.Error($"GetRelay2Status - error: {x.Message}");
                throw new ApplicationException($"GetRelay2Status error: {x.Message}");
            }
        }

        /// <summary>
        /// Writes the document to the debug folder, named after the calling function and the
        /// current time down to ten-thousandths of a second. Failures are only logged, so a debug
        /// save never interrupts the caller.
        /// </summary>
        static void DebugSaveStatusXml(XmlDocument xmlDoc, string function)
        {
            string fileName = string.Empty;
            try
            {
                fileName = Path.Combine(Program.GetDebugFolder(), $"{function}_{DateTime.Now:yyyyMMdd_hhmmss_ffff}.xml");
                xmlDoc.Save(fileName);
            }
            catch (Exception x)
            {
                _log.Error($"DebugSaveStatusXml({function}) [{fileName}] error: {x.Message}");
            }
        }
    }
}
