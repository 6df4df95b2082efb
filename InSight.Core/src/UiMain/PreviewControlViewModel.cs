/*
 * Mirrors the preview generator's status for the info bar. Each StatusChangedEvent sets whether
 * previews are running and a text with the number still queued. Example: running with 12 queued
 * gives "Creating previews: 12 left". When the generator stops, the text is empty.
 */
using Caliburn.Micro;
using InSight.Preview;

namespace InSight.UiMain
{
    /// <summary>
    /// Shows in the info bar while previews are being made, with the number still waiting.
    /// </summary>
    public class PreviewControlViewModel : PropertyChangedBase
    {
        private bool _isCreatingPreviews;
        /// <summary>
        /// Empty until the first status arrives.
        /// </summary>
        private string _previewStatusText = string.Empty;

        public PreviewControlViewModel(PreviewGenerator previewGenerator)
        {
            previewGenerator.StatusChangedEvent += OnStatusChanged;
        }

        public bool IsCreatingPreviews
        {
            get => _isCreatingPreviews;
            private set => Set(ref _isCreatingPreviews, value);
        }

        public string PreviewStatusText
        {
            get => _previewStatusText;
            private set => Set(ref _previewStatusText, value);
        }

        private void OnStatusChanged(bool isRunning, int noOfFilesInQueue)
        {
            IsCreatingPreviews = isRunning;
            PreviewStatusText = isRunning ? $"Creating previews: {noOfFilesInQueue} left" : string.Empty;
        }
    }
}
