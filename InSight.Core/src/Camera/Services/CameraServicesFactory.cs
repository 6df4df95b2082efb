/*
 * Creates each camera service with new, so every call returns a fresh instance; the factory holds
 * no state and caches nothing.
 */
namespace InSight.Camera.Services
{
    public static class CameraServicesFactory
    {
        public static CameraFirmwareService CreateFirmwareService()
        {
            return new CameraFirmwareService();
        }

        public static CameraTimeSyncService CreateTimeSyncService()
        {
            return new CameraTimeSyncService();
        }

        public static CameraPropertyService CreatePropertyService()
        {
            return new CameraPropertyService();
        }

        public static CameraHwTriggerService CreateHwTriggerService()
        {
            return new CameraHwTriggerService();
        }

        public static FocusControlService CreateFocusControlService()
        {
            return new FocusControlService();
        }
    }
}
