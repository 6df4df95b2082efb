namespace InSight.CardDetect
{
    /// <summary>
    /// One external drive: its root folder (e.g. "E:\") and volume label.
    /// </summary>
    public class DriveInformation
    {
        public DriveInformation(string rootPath, string volumeLabel)
        {
            RootPath = rootPath;
            VolumeLabel = volumeLabel;
        }

        public string RootPath { get; }
        public string VolumeLabel { get; }
    }
}
