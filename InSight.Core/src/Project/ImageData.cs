using InSight.ImageFiles;

namespace InSight.Project
{
    /// <summary>
    /// One image of the project: its raw file, metadata and preview.
    /// </summary>
    public class ImageData
    {
        public ImageData(string absoluteRawPath, ImageMetaData metaData)
        {
            AbsoluteRawPath = absoluteRawPath;
            MetaData = metaData;
        }

        public string AbsoluteRawPath { get; }

        /// <summary>
        /// Null when the project added the image without reading its metadata.
        /// </summary>
        public ImageMetaData MetaData { get; }

        /// <summary>
        /// The preview JPEG, once PreviewGenerator has made or found it.
        /// </summary>
        public string PreviewPath { get; set; }
    }
}
