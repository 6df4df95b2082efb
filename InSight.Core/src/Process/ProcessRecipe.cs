using System;

namespace InSight.Process
{
    /// <summary>
    /// How images are converted and where the outputs go; stored as a JSON *.txt file.
    /// FileType is "JPG" or "TIF"; TiffOutputFormat 1 writes 16-bit TIFFs, else 8-bit.
    /// </summary>
    public class ProcessRecipe
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ConvertConfigSerialized { get; set; } = "{}";
        public string FileType { get; set; } = "JPG";
        public int JpegQuality { get; set; } = 90;
        public int TiffOutputFormat { get; set; }
        public bool PlaceOutputFilesWithSourceFiles { get; set; } = true;
        public string DestinationRootDirectory { get; set; } = string.Empty;
    }
}
