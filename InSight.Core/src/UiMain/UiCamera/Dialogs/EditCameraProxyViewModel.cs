/*
 * Binds the dialog's two fields straight to the NetworkCamera it was given, so edits change that
 * object at once, even when the dialog is later cancelled. OK passes that same object to the
 * callback and then closes with true.
 */
using System;
using System.Threading.Tasks;
using Caliburn.Micro;

namespace InSight.UiMain.UiCamera.Dialogs
{
    /// <summary>
    /// Dialog that edits the name and IP address of a network camera; OK hands the camera on.
    /// </summary>
    public class EditCameraProxyViewModel : Screen
    {
        private readonly NetworkCamera _networkCamera;
        private readonly Action<NetworkCamera> _onOk;

        public EditCameraProxyViewModel(NetworkCamera networkCamera, Action<NetworkCamera> onOk)
        {
            _networkCamera = networkCamera;
            _onOk = onOk;
            DisplayName = "Network Camera";
        }

        public string CameraName
        {
            get => _networkCamera.Name;
            set => _networkCamera.Name = value;
        }

        public string IpAddress
        {
            get => _networkCamera.IpAddress;
            set => _networkCamera.IpAddress = value;
        }

        /// <summary>
        /// The callback runs before the dialog starts closing.
        /// </summary>
        public Task OnOk()
        {
            _onOk(_networkCamera);
            return TryCloseAsync(true);
        }

        public Task OnCancel()
        {
            return TryCloseAsync(false);
        }
    }
}
