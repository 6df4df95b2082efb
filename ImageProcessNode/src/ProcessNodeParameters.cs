/*
 * Holds the settings for one image conversion job and moves them to and from JSON. The class
 * attribute routes every System.Text.Json call on ProcessNodeParameters through
 * ProcessNodeParametersJsonConverter, including the ones in Serialize and Deserialize. The
 * converter writes all ten properties under fixed names and reads them back in any order.
 * Deserialize parses into a temporary instance and copies each property onto the current one, so
 * any property missing from the JSON ends up holding its constructor default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ImageProcessNode
{
    [JsonConverter(typeof(ProcessNodeParametersJsonConverter))]
    public class ProcessNodeParameters
    {
        public string InputFile { get; set; }
        public string OutputFile { get; set; }
        public bool Overwrite { get; set; }
        public string FileType { get; set; }
        public string ConvertConfigSerialized { get; set; }
        public bool JpegOverwriteFocalLength { get; set; }
        public bool JpegIncludeMetricCalibration { get; set; }
        public int JpegIncludeDistortionParameters { get; set; }
        public int JpegQuality { get; set; }
        public int TiffOutputFormat { get; set; }

        /// <summary>
        /// These values apply to any property absent from the JSON. A job that omits JpegQuality
        /// reads back with 80, and one that omits JpegIncludeMetricCalibration gets true, the only
        /// flag that starts on.
        /// </summary>
        public ProcessNodeParameters()
        {
            InputFile = string.Empty;
            OutputFile = string.Empty;
            ConvertConfigSerialized = string.Empty;
            Overwrite = false;
            FileType = string.Empty;
            JpegOverwriteFocalLength = false;
            JpegIncludeDistortionParameters = 0;
            JpegIncludeMetricCalibration = true;
            JpegQuality = 80;
            TiffOutputFormat = 0;
        }

        public string Serialize()
        {
            return JsonSerializer.Serialize(this);
        }

        /// <summary>
        /// Returns false only when the serializer yields null, as it does for the JSON literal
        /// null. Malformed JSON or a non-object value throws JsonException instead, because Read
        /// rejects anything that does not start with an object. On success all ten properties are
        /// overwritten, not merged.
        /// </summary>
        public bool Deserialize(string value)
        {
            var parameters = JsonSerializer.Deserialize<ProcessNodeParameters>(value);
            if (parameters != null)
            {
                InputFile = parameters.InputFile;
                OutputFile = parameters.OutputFile;
                ConvertConfigSerialized = parameters.ConvertConfigSerialized;
                Overwrite = parameters.Overwrite;
                FileType = parameters.FileType;
                JpegOverwriteFocalLength = parameters.JpegOverwriteFocalLength;
                JpegIncludeMetricCalibration = parameters.JpegIncludeMetricCalibration;
                JpegIncludeDistortionParameters = parameters.JpegIncludeDistortionParameters;
                JpegQuality = parameters.JpegQuality;
                TiffOutputFormat = parameters.TiffOutputFormat;

                return true;
            }
            return false;
        }
    }

    public class ProcessNodeParametersJsonConverter : JsonConverter<ProcessNodeParameters>
    {
        /// <summary>
        /// Walks tokens from the opening brace, assigning recognised property names and stopping at
        /// the first EndObject it meets. A type mismatch, such as a number under InputFile, makes
        /// the Get call throw rather than fall back to a default. If the input ends before an
        /// EndObject, the loop exits and the final exception is raised.
        /// </summary>
        public override ProcessNodeParameters? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("bad process recipe json format");
            }

            // Starting from a fresh instance means that omitted properties keep the constructor
            // defaults.
            var parameters = new ProcessNodeParameters();

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    var propertyName = reader.GetString();
                    reader.Read(); // Blind reader, later validate parameter
                    switch (propertyName)
                    {
                        case "InputFile":
                            parameters.InputFile = reader.GetString()!;
                            break;
                        case "OutputFile":
                            parameters.OutputFile = reader.GetString()!;
                            break;
                        case "ConvertConfigSerialized":
                            parameters.ConvertConfigSerialized = reader.GetString()!;
                            break;
                        case "Overwrite":
                            parameters.Overwrite = reader.GetBoolean();
                            break;
                        case "FileType":
                            parameters.FileType = reader.GetString()!;
                            break;
                        case "JpegOverwriteFocalLength":
                            parameters.JpegOverwriteFocalLength = reader.GetBoolean();
                            break;
                        case "JpegIncludeDistortionParameters":
                            parameters.JpegIncludeDistortionParameters = reader.GetInt32();
                            break;
                        case "JpegIncludeMetricCalibration":
                            parameters.JpegIncludeMetricCalibration = reader.GetBoolean();
                            break;
                        case "JpegQuality":
                            parameters.JpegQuality = reader.GetInt32();
                            break;
                        case "TiffOutputFormat":
                            parameters.TiffOutputFormat = reader.GetInt32();
                            break;
                        // Property names are compared case-sensitively, and any other name falls
                        // through here without assigning anything.
                        default:
                            break;
                    }
                }
                else if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return parameters;
                }
            }

            throw new JsonException("couldn't load parameters");
        }

        /// <summary>
        /// Emits the same ten names that Read recognises, so a Serialize then Deserialize round
        /// trip restores every property. Strings go out as JSON strings, flags as true or false,
        /// and the three integers as numbers.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ProcessNodeParameters value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WriteString("InputFile", value.InputFile);
            writer.WriteString("OutputFile", value.OutputFile);
            writer.WriteString("ConvertConfigSerialized", value.ConvertConfigSerialized);
            writer.WriteBoolean("Overwrite", value.Overwrite);
            writer.WriteString("FileType", value.FileType);
            writer.WriteBoolean("JpegOverwriteFocalLength", value.JpegOverwriteFocalLength);
            writer.WriteBoolean("JpegIncludeMetricCalibration", value.JpegIncludeMetricCalibration);
            writer.WriteNumber("JpegIncludeDistortionParameters", value.JpegIncludeDistortionParameters);
            writer.WriteNumber("JpegQuality", value.JpegQuality);
            writer.WriteNumber("TiffOutputFormat", value.TiffOutputFormat);

            writer.WriteEndObject();
        }
    }
}
