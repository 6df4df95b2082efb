using System;
using Caliburn.Micro;
using InSight.CardDetect;

namespace InSight.UiMain.UiExternalDrive
{
    /// <summary>
    /// One external drive's button in the info bar; pressing it asks to open the drive.
    /// </summary>
    public class ExternalCardViewModel : PropertyChangedBase
    {
        private readonly DriveInformation _driveInformation;

        public ExternalCardViewModel(DriveInformation driveInformation, string label)
        {
            _driveInformation = driveInformation;
            DriveLabel = $"{label} {driveInformation.VolumeLabel} ({driveInformation.RootPath})";
        }

        public event Action<string> OpenCardEvent;

        public string DriveLabel { get; }

        public void OpenCard()
        {
            OpenCardEvent?.Invoke(_driveInformation.RootPath);
        }
    }
}
