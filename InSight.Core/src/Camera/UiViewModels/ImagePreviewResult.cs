using System.Windows.Media.Imaging;
using InSight.ImageFiles;

namespace InSight.Camera.UiViewModels
{
    public class ImagePreviewResult
    {
        public ImagePreviewResult(BitmapImage thumbnail, float exposureDeviation, bool exposureDeviationValid, ImageMetaData metaData)
        {
            Thumbnail = thumbnail;
            ExposureDeviation = exposureDeviation;
            ExposureDeviationValid = exposureDeviationValid;
            MetaData = metaData;
        }

        /// <summary>
        /// Frozen, so any thread may use it.
        /// </summary>
        public BitmapImage Thumbnail { get; }

        /// <summary>
        /// EV by which the image's mean brightness is above (positive) or below mid grey.
        /// </summary>
        public float ExposureDeviation { get; }

        /// <summary>
        /// False for a black image, which has no measurable exposure.
        /// </summary>
        public bool ExposureDeviationValid { get; }
        public ImageMetaData MetaData { get; }
    }
}
