/*
 * Holds the optional display settings a direct-method payload may carry, with each value left null
 * when the payload omits it.
 */
namespace App.Dto
{
    internal class DeviceSettingsDto
    {
        public string? MsgId { get; set; }
        public int? DBrightness { get; set; }
        public int? DBacklightLevel { get; set; }
        public int? DRedColorBalance { get; set; }
        public int? DGreenColorBalance { get; set; }
        public int? DBlueColorBalance { get; set; }
        public decimal? DGammaValue { get; set; }
        public string? DTouchScreenStatus { get; set; }
    }
}
