namespace InSight.UiMain.UiCamera.Dialogs
{
    /// <summary>
    /// Name and IP address of a network camera.
    /// </summary>
    public class NetworkCamera
    {
        public NetworkCamera(string name, string ipAddress)
        {
            Name = name;
            IpAddress = ipAddress;
        }

        public string Name { get; set; }

        public string IpAddress { get; set; }
    }
}
