/*
 * Holds the settings that Program.Main binds from the AppConfig section of appsettings.json,
 * environment variables and the command line, and that services read through the static
 * Program.Config. Properties with initializers keep those defaults when no source has a matching
 * key, and the others stay null, zero or false.
 */
using System.Collections.Generic;

namespace App
{
    public class AppConfig
    {
        public string DeviceId { get; set; }
        public string ConnectionString { get; set; }

        public int ExecIntervalSec { get; set; }
        /// <summary>
        /// When true, ReadEcuLine writes extra debug log lines after it creates and after it opens
        /// the serial port.
        /// </summary>
        public bool DebugMode { get; set; } = false;
        /// <summary>
        /// Program.GetDebugFolder throws ApplicationException when this is null or empty, and
        /// creates the directory if it does not exist yet.
        /// </summary>
        public string DebugFolder { get; set; }

        public string LocalStoreFilePath { get; set; } = "localstore.json";

        public string YoctoButtonUrl { get; set; }
        public string YoctoButtonId { get; set; }
        public string YoctoLightUrl { get; set; }
        public string YoctoLightId { get; set; }
        public string RelayStatusUrl { get; set; }

        public string UpsUsername { get; set; }
        public string UpsPassword { get; set; }
        public string UpsAuthUrl { get; set; }
        public string UpsStatusUrl { get; set; }
        public string UpsOutputUrl { get; set; }
        public string UpsPowerBankUrl { get; set; }

        public string UpsPowerService { get; set; }
        public string UpsGroup1SupplierName { get; set; }
        public string UpsGroup2SupplierName { get; set; }

        public string Router1Ip { get; set; }
        public int Router1Port { get; set; }
        public string Router1Username { get; set; }
        public string Router1Password { get; set; }

        public string Router2Ip { get; set; }
        public int Router2Port { get; set; }
        public string Router2Username { get; set; }
        public string Router2Password { get; set; }

        /// <summary>
        /// Serial port that DeviceEcuService.ReadEcuLine opens at 9600 baud, 8 data bits, no parity
        /// and one stop bit; a null or empty value makes ReadEcuLine throw "EcuPortName not
        /// configured".
        /// </summary>
        public string EcuPortName { get; set; }
        /// <summary>
        /// Applied as SerialPort.ReadTimeout in milliseconds, so it limits each single-byte read in
        /// ReadEcuLine, not the whole line.
        /// </summary>
        public int EcuReadTimeout { get; set; } = 1000;

        public string DisplayPortName { get; set; }
        public int DisplayReadTimeout { get; set; } = 1000;
        public int DisplayWriteTimeout { get; set; } = 1000;

        public int DisplayWriteRetryCnt { get; set; } = 3;
        public int DisplayWriteRetryTimeout { get; set; } = 2000;
        public int DisplayBaudRate { get; set; } = 2400;
        public int DisplayDataBits { get; set; } = 8;
        public int DisplayStopBits { get; set; } = 1;
        public int DisplayParity { get; set; }

        public int DisplayGetZenrovexDataRetryCnt { get; set; } = 5;
        public int DisplayGetZenrovexDataRetrySleep { get; set; } = 1000;

        public string OutOfOrderDisplaySource { get; set; }
        public string NormalDisplaySource { get; set; }

        public string TouchMatrixIp { get; set; }
        public int TouchMatrixPort { get; set; }
        public string TouchMatrixUsername { get; set; }
        public string TouchMatrixPassword { get; set; }
        public string TouchMatrixStatus { get; set; }
        public string TouchMatrixEnable { get; set; }
        public string TouchMatrixDisable { get; set; }

        /// <summary>
        /// Nullable, so a missing key stays null rather than becoming zero.
        /// </summary>
        public int? SshCmdTimeoutSeconds { get; set; }

        public string PythonExe { get; set; }
        public string PythonFile { get; set; }
        public int PythonExecTimeout { get; set; }

        public string Holidays { get; set; }

        public List<AppConfigDisplayCmd> ExecDisplayCommands { get; set; }
        public List<AppConfigDisplayCmd> ExecOutOfOrderDisplayCommand { get; set; }
        public List<AppConfigDisplayCmd> ExecNormalStatusDisplayCommand { get; set; }

        /// <summary>
        /// One entry of the display command lists above, bound from a JSON array of objects;
        /// ReadAcknowledge stays true when an entry leaves it out.
        /// </summary>
        public class AppConfigDisplayCmd
        {
            public string HexCmd { get; set; }
            public int ReadBytes { get; set; }
            public bool ReadAcknowledge { get; set; } = true;
            public int Sleep { get; set; }
        }
    }
}
