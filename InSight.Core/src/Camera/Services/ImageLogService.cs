/*
 * Writes per-folder log files for raw images in two formats, either in bulk from a list of images
 * or one line at a time as the CaptureManager reports each received image. Bulk writing groups the
 * images by folder, sorts them by path and replaces the whole file. Live writing appends to the
 * folder's log and writes the header only when it creates the file. Both use the formatters at the
 * end, which format with the invariant culture and leave missing values as empty fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using InSight.CaptureManagement;
using InSight.ImageFiles;
using InSight.Project;
using P1Infrastructure.Logging;

namespace InSight.Camera.Services
{
    /// <summary>
    /// Writes the image logs of a folder of images: the image id log (tab separated: image id,
    /// capture number and GPS position and time) and the EXIF log (CSV of the exposure and GPS
    /// data). While enabled, each image a camera delivers is added to the logs of its folder;
    /// CreateImageIdLog and CreateExifLog write them for given images, one per folder.
    /// </summary>
    public class ImageLogService
    {
        /// <summary>
        /// The columns must match the order of the values in ImageIdLine.
        /// </summary>
        private const string ImageIdHeader = "ImageId\tCaptureNumber\tGpsTimeUTC\tLatitude\tLongitude\tAltitude";
        /// <summary>
        /// The columns must match the order of the values in ExifLine.
        /// </summary>
        private const string ExifHeader = "File,SerialNumber,CaptureNumber,DateTimeOriginal,ISO,Aperture,ShutterSpeed,Latitude,Longitude,Altitude,GpsTimeUTC,CustomInformation";
        /// <summary>
        /// Serializes Append, since image events from several cameras can append to the same file.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _imageIdLogName;
        private readonly string _exifLogName;

        public ImageLogService(CameraManager cameraManager, string imageIdLogName, string exifLogName)
        {
            _imageIdLogName = imageIdLogName;
            _exifLogName = exifLogName;
            // Live logging is hooked up here, but nothing is written until one of the Enable flags
            // is set.
            cameraManager.CaptureManager.ImageReceived += OnImageReceived;
        }

        public bool EnableImageIdLog { get; set; }
        public bool EnableExifLog { get; set; }

        public ImageLogReport CreateImageIdLog(IEnumerable<ImageData> images, bool overwrite)
        {
            return CreateLogs(images, overwrite, _imageIdLogName, ImageIdHeader, ImageIdLine);
        }

        public ImageLogReport CreateExifLog(IEnumerable<ImageData> images, bool overwrite)
        {
            return CreateLogs(images, overwrite, _exifLogName, ExifHeader, ExifLine);
        }

        /// <summary>
        /// A log that exists is kept, and counts as failed, unless overwrite is set.
        /// </summary>
        private static ImageLogReport CreateLogs(IEnumerable<ImageData> images, bool overwrite, string logName, string header, Func<string, ImageMetaData, string> line)
        {
            var report = new ImageLogReport();
            // Paths that differ only in letter case fall into one group and so get one log.
            foreach (var folder in images.GroupBy(i => Path.GetDirectoryName(i.AbsoluteRawPath), StringComparer.OrdinalIgnoreCase))
            {
                var logFilePath = Path.Combine(folder.Key, logName);
                // Ordinal, case-insensitive sorting gives a line order that does not depend on the
                // current culture.
                var folderImages = folder.OrderBy(i => i.AbsoluteRawPath, StringComparer.OrdinalIgnoreCase).ToList();
                // The whole folder fails, and all its images count as failed, rather than old and
                // new lines being mixed.
                if (File.Exists(logFilePath) && !overwrite)
                {
                    report.FailedLogFiles.Add(new FailedLogFile(logFilePath, "exists already"));
                    report.TotalImagesFailed += folderImages.Count;
                    continue;
                }
                try
                {
                    // Metadata missing from the ImageData is read from the file itself; the lines
                    // are built lazily, while WriteAllLines writes them.
                    var lines = folderImages.Select(i => line(i.AbsoluteRawPath, i.MetaData ?? new ImageMetaData(i.AbsoluteRawPath)));
                    // WriteAllLines creates or truncates the file, so overwrite replaces the old
                    // log entirely, header first.
                    File.WriteAllLines(logFilePath, new[] { header }.Concat(lines));
                    report.CreatedLogFiles.Add(logFilePath);
                    report.TotalImagesWritten += folderImages.Count;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Logger.LogWarning("Log {0} could not be written: {1}", logFilePath, ex.Message);
                    report.FailedLogFiles.Add(new FailedLogFile(logFilePath, ex.Message));
                    report.TotalImagesFailed += folderImages.Count;
                }
            }
            return report;
        }

        private void OnImageReceived(CaptureImageReceivedEventArgs args)
        {
            if (!EnableImageIdLog && !EnableExifLog)
            {
                return;
            }
            // The metadata is read once and shared by both logs.
            var metaData = new ImageMetaData(args.FullPath);
            var folder = Path.GetDirectoryName(args.FullPath);
            if (EnableImageIdLog)
            {
                Append(Path.Combine(folder, _imageIdLogName), ImageIdHeader, ImageIdLine(args.FullPath, metaData));
            }
            if (EnableExifLog)
            {
                Append(Path.Combine(folder, _exifLogName), ExifHeader, ExifLine(args.FullPath, metaData));
            }
        }

        private void Append(string logFilePath, string header, string line)
        {
            lock (_lock)
            {
                try
                {
                    // The existence check and the write happen under the lock, so two appends
                    // can't both write a header.
                    File.AppendAllLines(logFilePath, File.Exists(logFilePath) ? new[] { line } : new[] { header, line });
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Logger.LogWarning("Log {0} could not be written: {1}", logFilePath, ex.Message);
                }
            }
        }

        private static string ImageIdLine(string path, ImageMetaData metaData)
        {
            // The file name without extension is the image id; coordinates get eight decimals and
            // altitude three.
            return string.Join("\t", Path.GetFileNameWithoutExtension(path), metaData.CaptureNumber.ToString(CultureInfo.InvariantCulture),
                GpsTime(metaData), Number(metaData.Latitude, "F8"), Number(metaData.Longitude, "F8"), Number(metaData.Altitude, "F3"));
        }

        private static string ExifLine(string path, ImageMetaData metaData)
        {
            // Text fields go through Csv; numbers need no quoting, since the invariant culture's F
            // formats never contain a comma.
            return string.Join(",", Csv(Path.GetFileName(path)), Csv(metaData.SerialNumber), metaData.CaptureNumber.ToString(CultureInfo.InvariantCulture),
                Csv(metaData.DateTimeOriginal), metaData.Iso.ToString(CultureInfo.InvariantCulture), Number(metaData.Aperture, "F1"),
                Number(metaData.ShutterSpeed, "F2"), Number(metaData.Latitude, "F8"), Number(metaData.Longitude, "F8"),
                Number(metaData.Altitude, "F3"), GpsTime(metaData), Csv(metaData.CustomInformation));
        }

        private static string Number(double value, string format)
        {
            // NaN marks a missing value and gives an empty field; otherwise 47.123456789 with F8
            // gives 47.12345679.
            return double.IsNaN(value) ? "" : value.ToString(format, CultureInfo.InvariantCulture);
        }

        private static string GpsTime(ImageMetaData metaData)
        {
            // An unset timestamp, the DateTime default, gives an empty field.
            return metaData.GpsTimeStampUTC == default ? "" : metaData.GpsTimeStampUTC.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static string Csv(string text)
        {
            // A field containing a comma, quote or line break is quoted, with inner quotes
            // doubled: a,"b becomes "a,""b"". Other fields are written unchanged.
            return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
