/*
 * Describes one review thumbnail: image, file path, selection state and an exposure indicator. The
 * indicator clamps the deviation to ±2 and maps it to 0–1 for an offset and two star-sized
 * columns. A click is logged and raised to subscribers.
 */
using Caliburn.Micro;
using P1Infrastructure.Logging;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace iXTrigger.UiMain.UiReview
{
    internal class SmallThumbnail : PropertyChangedBase
    {
        public SmallThumbnail(string fullPath, BitmapImage thumbnail, float exposureDeviation, bool exposureDeviationValid, bool temporaryImage = false)
        {
            FullPath = fullPath;
            Thumbnail = thumbnail;
            ExposureDeviation = exposureDeviation;
            ExposureDeviationValid = exposureDeviationValid;
            IsTemporaryImage = temporaryImage;
        }

        /// <summary>
        /// Raises OnClickedEvent only when something has subscribed.
        /// </summary>
        public void OnClick()
        {
            Logger.LogDebug($"Clicked thumbnail: {FullPath}");
            OnClickedEvent?.Invoke(this);
        }


        public BitmapImage Thumbnail { get; }
        public string FullPath { get; }
        public float ExposureDeviation { get; }
        public bool ExposureDeviationValid { get; }
        public bool IsTemporaryImage { get; }
        public event Action<SmallThumbnail> OnClickedEvent;

        bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            // Set stores the value and raises PropertyChanged for IsSelected.
            set { Set(ref _isSelected, value); }
        }


        /// <summary>
        /// Clamps to −2..2 and maps it to 0..1, then scales to 0..60. For example, a deviation of 1
        /// gives 0.75 and an offset of 45, and −3 gives 0.
        /// </summary>
        public double ExposureIndicatorOffset => (Math.Max(-2.0, Math.Min(2.0, ExposureDeviation)) + 2.0) / 4.0 * 60;
        /// <summary>
        /// The 0.001 floor keeps each star column above zero at the clamp ends. For example, a
        /// deviation of 2 gives the right column 0.001 rather than 0.
        /// </summary>
        public GridLength ExposureIndicatorFraction => new GridLength(Math.Max(0.001, (Math.Max(-2.0, Math.Min(2.0, ExposureDeviation)) + 2.0) / 4.0), GridUnitType.Star);
        public GridLength ExposureIndicatorFractionRight => new GridLength(Math.Max(0.001, 1.0 - (Math.Max(-2.0, Math.Min(2.0, ExposureDeviation)) + 2.0) / 4.0), GridUnitType.Star);
        /// <summary>
        /// Outside ±2 the indicator turns red with white text, while the position stays pinned at
        /// the clamped end.
        /// </summary>
        public bool ExposureOutOfRange => ExposureDeviation < -2 || ExposureDeviation > 2;
        public Brush ExposureIndicatorBrush => ExposureOutOfRange ? Brushes.Red : Brushes.White;
        public Brush ExposureIndicatorTextBrush => ExposureOutOfRange ? Brushes.White : Brushes.Black;
    }
}
