/*
 * Carries one status reading that is sent to the hub. It holds identity and timestamps, a status
 * id, and nullable readings grouped by prefix: D for the display and ambient light, E for the
 * enclosure controller (fans, temperatures, humidity), U for the UPS and R for the relays. The
 * property names as written are the JSON keys the hub side reads, so renaming one changes the
 * message.
 */
namespace App.Dto
{
    internal class ZenrovexAllDataDto
    {
        public string? IotDeviceId { get; set; }
        public string? MsgId { get; set; }
        public string? EventType { get; set; }
        /// <summary>
        /// DeviceDt and SentDt are not nullable, so they hold DateTime.MinValue until assigned.
        /// </summary>
        public DateTime DeviceDt { get; set; }
        public DateTime SentDt { get; set; }
        public int? StatusId { get; set; }

        public int? DMinAmbientLight { get; set; }
        public int? DMaxAmbientLight { get; set; }
        public int? DMinBacklight { get; set; }
        public int? DMaxBacklight { get; set; }
        public bool? DBacklightAutomaticStatus { get; set; }
        public int? DBrightness { get; set; }
        public int? DBacklightLevel { get; set; }
        public int? DRedColorBalance { get; set; }
        public int? DGreenColorBalance { get; set; }
        public int? DBlueColorBalance { get; set; }
        public decimal? DGammaValue { get; set; }
        public string? DFirmware { get; set; }
        public string? DSource { get; set; }
        public int? DAmbientLight { get; set; }
        public string? DTouchMatrixStatus { get; set; }

        public int? EHumidity { get; set; }
        /// <summary>
        /// Each fan has a speed and a target value. The stub's fans array [1200, 2300, 1100, ...]
        /// maps to EFan1Speed 1200, EFan1Target 2300 and EFan2Speed 1100.
        /// </summary>
        public int? EFan1Speed { get; set; }
        public int? EFan1Target { get; set; }
        public int? EFan2Speed { get; set; }
        public int? EFan2Target { get; set; }
        public int? EFan3Speed { get; set; }
        public int? EFan3Target { get; set; }
        public int? EFan4Speed { get; set; }
        public int? EFan4Target { get; set; }
        public double? EInternalTemp { get; set; }
        public double? EIntakeTemp { get; set; }
        public string? EAirFilters { get; set; }
        public string? EEnclosureStatus { get; set; }
        public string? ETempProtection { get; set; }
        public string? EHaterStatus { get; set; }
        public int? EUptime { get; set; }

        public string? UStatus { get; set; }
        public int? UOuputPower { get; set; }
        public int? UInputVoltage { get; set; }
        public string? UBatteryStatus { get; set; }
        public int? UBatteryRemaining { get; set; }

        public string? RReley1Status { get; set; }
        public string? RReley2Status { get; set; }

        /// <summary>
        /// Stays null until AddError first creates it, so a reading with no errors has Errors null.
        /// </summary>
        public List<string>? Errors { get; set; }

        public void AddError(string error)
        {
            // Creates the list lazily on the first error and then appends, keeping duplicates and
            // their order.
            Errors ??= new List<string>();
            Errors.Add(error);
        }
    }
}
