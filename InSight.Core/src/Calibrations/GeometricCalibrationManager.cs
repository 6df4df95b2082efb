using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using P1.ImageSdk;
using P1Infrastructure.Logging;

namespace InSight.Calibrations
{
    /// <summary>
    /// Geometric (lens) calibrations per camera serial number, read from a JSON file such as
    /// { "SN123": { "c": 35.5, "h": 0.1 } }. Without the file no camera has a calibration, and
    /// images are converted with the correction their own convert config holds.
    /// </summary>
    public class GeometricCalibrationManager
    {
        private readonly Dictionary<string, GeometricCorrection> _calibrations = new Dictionary<string, GeometricCorrection>(StringComparer.OrdinalIgnoreCase);

        public GeometricCalibrationManager(string calibrationFilePath)
        {
            if (!File.Exists(calibrationFilePath))
            {
                Logger.LogInformation("No geometric calibrations at {0}", calibrationFilePath);
                return;
            }
            try
            {
                var calibrations = JsonSerializer.Deserialize<Dictionary<string, GeometricCorrection>>(File.ReadAllText(calibrationFilePath), new JsonSerializerOptions { IncludeFields = true });
                foreach (var calibration in calibrations ?? new Dictionary<string, GeometricCorrection>())
                {
                    _calibrations[calibration.Key] = calibration.Value;
                }
                Logger.LogInformation("{0} geometric calibration(s) read from {1}", _calibrations.Count, calibrationFilePath);
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                Logger.LogWarning("Geometric calibrations {0} could not be read: {1}", calibrationFilePath, ex.Message);
            }
        }

        /// <summary>
        /// The convert config with the camera's calibration put in, or unchanged when the camera
        /// has none.
        /// </summary>
        public string ApplyCalibration(string convertConfigSerialized, string cameraSerialNumber)
        {
            if (string.IsNullOrEmpty(cameraSerialNumber) || !_calibrations.TryGetValue(cameraSerialNumber, out var correction))
            {
                return convertConfigSerialized;
            }
            var config = JsonNode.Parse(string.IsNullOrWhiteSpace(convertConfigSerialized) ? "{}" : convertConfigSerialized).AsObject();
            config["GeometricCorrection"] = new JsonObject { ["c"] = correction.c, ["h"] = correction.h };
            return config.ToJsonString();
        }
    }
}
