/*
 * Holds optional device settings as plain properties: four nullable integers, one nullable flag
 * and six nullable strings in three From/To pairs. Nothing here validates values or parses the
 * strings, so null stays the marker for a setting that was never given.
 */
namespace App.Dto
{
    internal class DeviceLocalSettingsDto
    {
        public int? DMinAmbientLight { get; set; }
        public int? DMaxAmbientLight { get; set; }
        public int? DMinBacklight { get; set; }
        public int? DMaxBacklight { get; set; }
        public bool? DBacklightAutomaticStatus { get; set; }
        public string? WdTimeOffFrom { get; set; }
        public string? WdTimeOffTo { get; set; }
        public string? WkndTimeOffFrom { get; set; }
        public string? WkndTimeOffTo { get; set; }
        public string? HolTimeOffFrom { get; set; }
        public string? HolTimeOffTo { get; set; }
    }
}
