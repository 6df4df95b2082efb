/*
 * Converts a list of capture points and the IIQ file entries under each to and from JSON, using
 * three hand-written converters, one for each level of nesting. Attributes on IIQFileList,
 * CapturePoint and IIQFile bind the converters, so any JsonSerializer call on these types uses
 * them without extra options, including the nested list calls made inside the converters. Each
 * reader accepts properties in any order, leaves missing ones at their defaults and turns JSON
 * null strings into empty strings. IIQFileList.Serialize and Deserialize are the entry points, and
 * ProcessResult pairs a CapturePoint with the outcome of processing it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ImageProcessNode.BatchProcessing
{
    // JSON serialization/deserialization for IIQFileList

    public class IIQFileListJsonConverter : JsonConverter<IIQFileList>
    {
        /// <summary>
        /// The reader must be positioned on the object's StartObject token. The method returns on
        /// the matching EndObject, which leaves the caller's reader on that token. After each
        /// property name, one Read moves the reader onto the value; if a name appears twice, the
        /// later value overwrites the earlier one.
        /// </summary>
        public override IIQFileList? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("bad IIQFileList json format");
            }
            IIQFileList result = new();

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    string? propertyName = reader.GetString();
                    reader.Read();
                    switch (propertyName)
                    {
                        case "Format":
                            // GetInt32 throws if the value is not a number or does not fit in an
                            // int, such as 3000000000, and that exception ends the whole read.
                            result.Format = reader.GetInt32();
                            break;
                        case "iXProcessVersion":
                            // GetString returns null for a JSON null, which is stored as an empty
                            // string so the property never holds null.
                            result.iXProcessVersion = reader.GetString() ?? string.Empty;
                            break;
                        case "IsPasPana":
                            result.IsPasPana = reader.GetBoolean();
                            break;
                        case "CapturePoints":
                            // The nested call reads the whole array and leaves the reader on its
                            // closing bracket, so the next loop Read moves to the following
                            // property. A JSON null yields null here, and the existing empty list
                            // is kept.
                            List<CapturePoint>? capturePoints = JsonSerializer.Deserialize<List<CapturePoint>>(ref reader, options);
                            if (capturePoints != null)
                            {
                                result.CapturePoints = capturePoints;
                            }
                            break;
                        // An unknown property's value is skipped whole, nested objects and arrays
                        // included, so their names and closing braces are not read as this object's.
                        default:
                            reader.Skip();
                            break;
                    }
                }
                else if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return result;
                }
            }
            // Reached only when the input ends before this object's closing brace.
            throw new JsonException("couldn't load IIQFileList");
        }

        /// <summary>
        /// Writes every property, defaults included, so a Write followed by a Read gives back the
        /// same values. Passing the options on keeps the caller's settings, such as indentation,
        /// for the nested list.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, IIQFileList value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            // Property names must match the case labels in Read exactly, because the reader's
            // switch compares them with case.
            writer.WriteNumber("Format", value.Format);
            writer.WriteString("iXProcessVersion", value.iXProcessVersion);
            writer.WriteBoolean("IsPasPana", value.IsPasPana);
            writer.WritePropertyName("CapturePoints");
            JsonSerializer.Serialize(writer, value.CapturePoints, options);

            writer.WriteEndObject();
        }
    }

    public class CapturePointJsonConverter : JsonConverter<CapturePoint>
    {
        /// <summary>
        /// Follows the same token walk as the IIQFileList reader: it starts on StartObject, reads
        /// each name and then its value, and returns on the object's own EndObject. A null IIQFiles
        /// value leaves the empty list in place.
        /// </summary>
        public override CapturePoint? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("bad CapturePoint json format");
            }
            CapturePoint result = new();

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    string? propertyName = reader.GetString();
                    reader.Read();
                    switch (propertyName)
                    {
                        case "Line":
                            result.Line = reader.GetInt32();
                            break;
                        case "Number":
                            result.Number = reader.GetInt32();
                            break;
                        case "IIQFiles":
                            List<IIQFile>? iiqFiles = JsonSerializer.Deserialize<List<IIQFile>>(ref reader, options);
                            if (iiqFiles != null)
                            {
                                result.IIQFiles = iiqFiles;
                            }
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
                else if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return result;
                }
            }
            // As in the list reader, this is reached only when the JSON ends partway through the
            // object.
            throw new JsonException("couldn't load CapturePoint");
        }

        public override void Write(Utf8JsonWriter writer, CapturePoint value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WriteNumber("Line", value.Line);
            writer.WriteNumber("Number", value.Number);
            writer.WritePropertyName("IIQFiles");
            JsonSerializer.Serialize(writer, value.IIQFiles, options);

            writer.WriteEndObject();
        }
    }

    public class IIQFileJsonConverter : JsonConverter<IIQFile>
    {
        /// <summary>
        /// Every field here is a scalar, so each case reads only the current value token. The
        /// string fields map JSON null to empty, while IsNadir and the three int fields throw on
        /// null or on a value of the wrong type.
        /// </summary>
        public override IIQFile? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("bad IIQFile json format");
            }
            IIQFile result = new();

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    string? propertyName = reader.GetString();
                    reader.Read();
                    switch (propertyName)
                    {
                        case "IsNadir":
                            result.IsNadir = reader.GetBoolean();
                            break;
                        case "ColorType":
                            result.ColorType = reader.GetString() ?? string.Empty;
                            break;
                        case "Position":
                            result.Position = reader.GetString() ?? string.Empty;
                            break;
                        case "HeadNo":
                            result.HeadNo = reader.GetInt32();
                            break;
                        case "StackingGroup":
                            result.StackingGroup = reader.GetInt32();
                            break;
                        case "StitchingGroup":
                            result.StitchingGroup = reader.GetInt32();
                            break;
                        case "FileName":
                            result.FileName = reader.GetString() ?? string.Empty;
                            break;
                        case "FullPath":
                            result.FullPath = reader.GetString() ?? string.Empty;
                            break;
                        case "UniqueId":
                            result.UniqueId = reader.GetString() ?? string.Empty;
                            break;
                        case "SerializedConvertConfig":
                            result.SerializedConvertConfig = reader.GetString() ?? string.Empty;
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
                else if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return result;
                }
            }
            // Thrown when the input runs out before the closing brace.
            throw new JsonException("couldn't load ProcessSpec");
        }

        /// <summary>
        /// The two group numbers are written in a different order from the read switch, which does
        /// not matter because the reader matches properties by name.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, IIQFile value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WriteBoolean("IsNadir", value.IsNadir);
            writer.WriteString("ColorType", value.ColorType);
            writer.WriteString("Position", value.Position);
            writer.WriteNumber("HeadNo", value.HeadNo);
            writer.WriteNumber("StitchingGroup", value.StitchingGroup);
            writer.WriteNumber("StackingGroup", value.StackingGroup);
            writer.WriteString("FileName", value.FileName);
            writer.WriteString("FullPath", value.FullPath);
            writer.WriteString("UniqueId", value.UniqueId);
            writer.WriteString("SerializedConvertConfig", value.SerializedConvertConfig);

            writer.WriteEndObject();
        }
    }

    /// IIQFileList is the contents of the file written by IX's IIQ Pre-Process (aka IXProcess)

    [JsonConverter(typeof(IIQFileListJsonConverter))]
    public class IIQFileList
    {
        /// <summary>
        /// Stays 0 if the JSON omits it.
        /// </summary>
        public int Format { get; set; }
        public bool IsPasPana { get; set; } = false;
        public string iXProcessVersion { get; set; } = string.Empty; // This is not always written by the apps, so can't depend on it

        /// <summary>
        /// Starts as an empty list, and a read replaces it only with a non-null array, so code that
        /// reads a deserialized list can iterate it without a null check.
        /// </summary>
        public List<CapturePoint> CapturePoints { get; set; } = new();

        /// <summary>
        /// Produces indented JSON through the attribute-bound converter, in the form that
        /// Deserialize reads back.
        /// </summary>
        public string Serialize()
        {
            JsonSerializerOptions options = new()
            {
                WriteIndented = true
            };
            return JsonSerializer.Serialize(this, options);
        }

        /// <summary>
        /// Deserializes a JSON string into an IIQFileList object
        /// </summary>
        /// <param name="value">A json string generated by Serialize</param>
        /// <returns>A new IIQFileList, or null on error</returns>
        public static IIQFileList? Deserialize(string value)
        {
            // Any exception, including a JsonException from the converters or a failure inside
            // GetInt32, is reported through Program.PrintError and becomes a null result, so
            // callers must check for null rather than catch.
            try
            {
                return JsonSerializer.Deserialize<IIQFileList>(value);
            }
            catch (Exception ex)
            {
                Program.PrintError($"Cannot deserialize IIQFileList. Exception: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Derives from InvalidOperationException, so a catch for that base type also catches this one.
    /// Its only state is the message passed to the base.
    /// </summary>
    public class MissingAustralisCalibrationData : InvalidOperationException
    {
        public MissingAustralisCalibrationData(string message) : base(message) { }
    }

    [JsonConverter(typeof(CapturePointJsonConverter))]
    public class CapturePoint
    {
        public int Line { get; set; }
        public int Number { get; set; }

        /// <summary>
        /// Defaults to an empty list, which is kept when the JSON gives null.
        /// </summary>
        public List<IIQFile> IIQFiles { get; set; } = new();
    }

    [JsonConverter(typeof(IIQFileJsonConverter))]
    public class IIQFile
    {
        public static string kRGB = "RGB";
        public static string kNIR = "NIR";
        public static string kFront = "Front";
        public static string kBack = "Back";
        public static string kLeft = "Left";
        public static string kRight = "Right";
        public static string kNadir = "Center";

        /// <summary>
        /// IsNadir is stored separately from Position, and the reader sets each from its own
        /// property without checking that they agree.
        /// </summary>
        public bool IsNadir { get; set; }
        public string ColorType { get; set; } = string.Empty;   // kRGB or kNIR
        public string Position { get; set; } = string.Empty;    // for position != Nadir kFront, kLeft, kBack, kRight, else kNadir
        public int HeadNo { get; set; }
        public int StackingGroup { get; set; }
        public int StitchingGroup { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public string UniqueId { get; set; } = string.Empty;
        public string SerializedConvertConfig { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds the outcome of processing one capture point. The constructor requires the point,
    /// Success and Skipped are independent flags that both start false, and Messages starts empty.
    /// </summary>
    public class ProcessResult
    {
        public ProcessResult(CapturePoint capturePoint)
        {
            CapturePoint = capturePoint;
        }

        public List<string> Messages { get; set; } = new();     // Process result messages 

        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public CapturePoint CapturePoint { get; set; }
        /// <summary>
        /// Defaults to TimeSpan.Zero until set.
        /// </summary>
        public TimeSpan ProcessTime { get; set; }

    }
}
