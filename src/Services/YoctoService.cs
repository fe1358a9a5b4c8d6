/*
 * Reads two sensors through the YAPI library and copies one value from each into the given dto.
 * Each method registers the configured hub URL, looks up the device by its configured id, checks
 * that it is online, then reads it. Any failure along that chain is logged and added to the dto
 * with a "Liquid Sensor" or "Ambient Sensor" prefix instead of being thrown, so the caller can
 * keep going. The hub is registered again on every call.
 */
using App.Dto;
using log4net;
using System;

namespace App.Services
{
    internal class YoctoService
    {
        static readonly ILog _log = LogManager.GetLogger("YoctoService");

        public static void GetZenrovexLiquidSensorData(ZenrovexAllDataDto dto)
        {
            try
            {
                string errmsg = "";

                if (string.IsNullOrEmpty(Program.Config.YoctoButtonUrl))
                {
                    throw new ApplicationException("YoctoButtonUrl not configured");
                }
                // RegisterHub returns a status code and fills errmsg through the ref argument;
                // anything other than YAPI.SUCCESS becomes an error carrying that text.
                if (YAPI.RegisterHub(Program.Config.YoctoButtonUrl, ref errmsg) != YAPI.SUCCESS)
                {
                    throw new ApplicationException($"RegisterHub [{Program.Config.YoctoButtonUrl}] error: {errmsg}");
                }
                var button = YAnButton.FindAnButton(Program.Config.YoctoButtonId);
                // A null lookup result and an offline device are reported as separate errors, so
                // the message points to either the configured id or the connection.
                if (button == null)
                {
                    throw new ApplicationException($"AnButton [{Program.Config.YoctoButtonId}] not found, check identification");
                }
                if (!button.isOnline())
                {
                    throw new ApplicationException($"AnButton not online, check USB cable");
                }

                // calibratedValue is stored without rounding, unlike the ambient light reading.
                dto.EHumidity = button.calibratedValue;
                _log.Debug($"Liquid sensor calibrated value: {dto.EHumidity}");
            }
            catch (Exception ex)
            {
                _log.Error($"GetZenrovexLiquidSensorData - error: {ex.Message}");
                dto.AddError($"Liquid Sensor - {ex.Message}");
            }
        }

        public static void GetZenrovexAmbientSensorData(ZenrovexAllDataDto dto)
        {
            try
            {
                string errmsg = "";
                if (string.IsNullOrEmpty(Program.Config.YoctoLightUrl))
                {
                    throw new ApplicationException("YoctoLightUrl not configured");
                }
                if (YAPI.RegisterHub(Program.Config.YoctoLightUrl, ref errmsg) != YAPI.SUCCESS)
                {
                    throw new ApplicationException($"RegisterHub [{Program.Config.YoctoLightUrl}] error: {errmsg}");
                }

                var sensor = YLightSensor.FindLightSensor(Program.Config.YoctoLightId);
                if (sensor == null)
                {
                    throw new ApplicationException($"Sensor [{Program.Config.YoctoLightId}] not found, check identification");
                }
                if (!sensor.isOnline())
                {
                    throw new ApplicationException($"Sensor not online, check USB cable");
                }

                _log.Debug($"Light sensor current value: {sensor.currentValue}");
                // Math.Round with 0 digits on a double rounds half to even, so 12.5 becomes 12 and
                // 13.5 becomes 14 before conversion to int.
                dto.DAmbientLight = Convert.ToInt32(Math.Round(sensor.currentValue, 0));
            }
            catch (Exception ex)
            {
                _log.Error($"GetZenrovexAmbientSensorData - error: {ex.Message}");
                dto.AddError($"Ambient Sensor - {ex.Message}");
            }
        }
    }
}
