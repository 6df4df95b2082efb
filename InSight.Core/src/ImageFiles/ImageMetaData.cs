using System;
using System.Globalization;
using System.IO;
using System.Linq;
using P1Infrastructure.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace InSight.ImageFiles
{
    /// <summary>
    /// The EXIF data of an image file. Missing values: Iso 0, Aperture and ShutterSpeed NaN,
    /// coordinates 0, strings empty.
    /// </summary>
    public class ImageMetaData
    {
        /// <summary>
        /// Whether cameras write their GPS time stamps in UTC; when false they are read as local
        /// time and converted. Applies to metadata read from then on.
        /// </summary>
        public static bool GpsTimeIsUTC { get; set; } = true;

        /// <summary>
        /// Reads the file's EXIF; a file without EXIF, or one that can't be decoded, gives empty
        /// metadata.
        /// </summary>
        public ImageMetaData(string path)
        {
            IImageInfo info = null;
            try
            {
                info = Image.Identify(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnknownImageFormatException || ex is InvalidImageContentException)
            {
                Logger.LogWarning("No metadata for {0}: {1}", path, ex.Message);
            }
            var exif = info?.Metadata.ExifProfile;
            if (exif == null)
            {
                return;
            }

            CaptureNumber = exif.GetValue(ExifTag.ImageNumber)?.Value ?? 0;
            Iso = exif.GetValue(ExifTag.ISOSpeedRatings)?.Value?.FirstOrDefault() ?? 0;
            Aperture = exif.GetValue(ExifTag.FNumber)?.Value.ToDouble() ?? double.NaN;
            var shutter = exif.GetValue(ExifTag.ShutterSpeedValue);
            var exposure = exif.GetValue(ExifTag.ExposureTime);
            if (shutter != null)
            {
                ShutterSpeed = shutter.Value.ToDouble();
            }
            else if (exposure != null && exposure.Value.ToDouble() > 0)
            {
                ShutterSpeed = -Math.Log2(exposure.Value.ToDouble());
            }
            CustomInformation = exif.GetValue(ExifTag.ImageDescription)?.Value ?? string.Empty;
            DateTimeOriginal = exif.GetValue(ExifTag.DateTimeOriginal)?.Value ?? string.Empty;
            SerialNumber = exif.GetValue(ExifTag.SerialNumber)?.Value ?? string.Empty;
            Latitude = Degrees(exif.GetValue(ExifTag.GPSLatitude)?.Value, exif.GetValue(ExifTag.GPSLatitudeRef)?.Value == "S");
            Longitude = Degrees(exif.GetValue(ExifTag.GPSLongitude)?.Value, exif.GetValue(ExifTag.GPSLongitudeRef)?.Value == "W");
            var altitude = exif.GetValue(ExifTag.GPSAltitude)?.Value.ToDouble() ?? 0;
            Altitude = exif.GetValue(ExifTag.GPSAltitudeRef)?.Value == 1 ? -altitude : altitude;

            var time = exif.GetValue(ExifTag.GPSTimestamp)?.Value;
            if (time != null && time.Length == 3 &&
                DateTime.TryParseExact(exif.GetValue(ExifTag.GPSDateStamp)?.Value ?? "", "yyyy:MM:dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                var stamp = date.AddHours(time[0].ToDouble()).AddMinutes(time[1].ToDouble()).AddSeconds(time[2].ToDouble());
                GpsTimeStampUTC = GpsTimeIsUTC
                    ? DateTime.SpecifyKind(stamp, DateTimeKind.Utc)
                    : DateTime.SpecifyKind(stamp, DateTimeKind.Local).ToUniversalTime();
            }
        }

        public uint CaptureNumber { get; }
        public int Iso { get; }
        public double Aperture { get; } = double.NaN;

        /// <summary>
        /// APEX time value: the exposure time is 1 / 2^ShutterSpeed seconds.
        /// </summary>
        public double ShutterSpeed { get; } = double.NaN;
        public string CustomInformation { get; } = string.Empty;

        /// <summary>
        /// As written in EXIF, "yyyy:MM:dd HH:mm:ss".
        /// </summary>
        public string DateTimeOriginal { get; } = string.Empty;
        public string SerialNumber { get; } = string.Empty;
        public double Latitude { get; }
        public double Longitude { get; }
        public double Altitude { get; }
        public DateTime GpsTimeStampUTC { get; }

        private static double Degrees(Rational[] dms, bool negative)
        {
            if (dms == null || dms.Length != 3)
            {
                return 0;
            }
            var degrees = dms[0].ToDouble() + dms[1].ToDouble() / 60 + dms[2].ToDouble() / 3600;
            return negative ? -degrees : degrees;
        }
    }
}
