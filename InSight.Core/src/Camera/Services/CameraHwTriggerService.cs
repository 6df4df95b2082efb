using P1.CameraSdk;
using P1Infrastructure.Logging;

namespace InSight.Camera.Services
{
    /// <summary>
    /// Switches how a camera's shutter is released: by software, or by its hardware trigger input,
    /// which the lead camera drives when hardware synchronization is on.
    /// </summary>
    public class CameraHwTriggerService
    {
        internal bool SetTriggerInput(CameraProxy cameraProxy, bool useTriggerInput)
        {
            var camera = cameraProxy.Camera;
            if (camera == null)
            {
                return false;
            }
            try
            {
                camera.SetProperty(PropertyIds.HardwareTrigger, new PropertyValue(useTriggerInput ? 1 : 0));
                return true;
            }
            catch (CameraSdkException ex)
            {
                Logger.LogWarning("Trigger input of camera {0} could not be set: {1}", cameraProxy.NiceName, ex.Message);
                return false;
            }
        }
    }
}
