using InSight.Project;

namespace InSight.ImageFiles
{
    /// <summary>
    /// An image as the views show it.
    /// </summary>
    public class ImageFile
    {
        public ImageFile(ImageData imageData)
        {
            ImageData = imageData;
        }

        public ImageData ImageData { get; }

        public string ScpRawPath => ImageData.AbsoluteRawPath;
    }
}
