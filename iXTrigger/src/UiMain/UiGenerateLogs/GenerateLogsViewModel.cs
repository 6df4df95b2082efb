/*
 * Holds the log generation choices for binding: two log-type flags, both on by default, and an
 * overwrite flag, off by default. AnyLogSelected is derived from the two log flags, so each of
 * their setters also raises its change notification.
 */
using Caliburn.Micro;

namespace iXTrigger.UiMain.UiGenerateLogs
{
    internal class GenerateLogsViewModel : PropertyChangedBase
    {
        private bool _generateImageIdLog = true;
        private bool _generateExifLog = true;
        private bool _overwriteExistingFiles;

        public bool AnyLogSelected => GenerateImageIdLog || GenerateExifLog;

        public bool GenerateImageIdLog
        {
            get { return _generateImageIdLog; }
            set
            {
                _generateImageIdLog = value;
                NotifyOfPropertyChange(() => GenerateImageIdLog);
                NotifyOfPropertyChange(() => AnyLogSelected);
            }
        }

        public bool GenerateExifLog
        {
            get { return _generateExifLog; }
            set
            {
                _generateExifLog = value;
                NotifyOfPropertyChange(() => GenerateExifLog);
                NotifyOfPropertyChange(() => AnyLogSelected);
            }
        }

        public bool OverwriteExistingFiles
        {
            get { return _overwriteExistingFiles; }
            set
            {
                _overwriteExistingFiles = value;
                NotifyOfPropertyChange(() => OverwriteExistingFiles);
            }
        }
    }
}
