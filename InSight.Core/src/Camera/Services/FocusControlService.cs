/*
 * Wraps the SDK camera's property calls for a focus lens and catches SDK exceptions, so callers
 * get 0, an empty range or no change instead of an error. Every call first checks IsSupported,
 * which gates all properties on whether the focus encoder target exists.
 */
using System;
using P1.CameraSdk;
using P1Infrastructure.Logging;
using SdkCamera = P1.CameraSdk.Camera;

namespace InSight.Camera.Services
{
    /// <summary>
    /// Reads and drives a focus lens through its camera's properties. A closed camera or one
    /// without a focus lens reads as 0.
    /// </summary>
    public class FocusControlService
    {
        /// <summary>
        /// A range of 0 to 0 with step 0, returned when there is no lens or the SDK call fails.
        /// </summary>
        private static readonly PropertyRange NoRange = new PropertyRange(0, 0, 0);

        internal bool IsSupported(SdkCamera camera)
        {
            try
            {
                // A null camera counts as unsupported; HasProperty can itself throw, hence the
                // catch.
                return camera != null && camera.HasProperty(PropertyIds.FocusEncoderTarget);
            }
            catch (CameraSdkException)
            {
                return false;
            }
        }

        internal double Get(SdkCamera camera, uint propertyId)
        {
            try
            {
                // Any propertyId can be read, but only when the encoder target exists.
                return IsSupported(camera) ? camera.GetProperty(propertyId).Number : 0;
            }
            catch (CameraSdkException)
            {
                return 0;
            }
        }

        internal PropertyRange GetRange(SdkCamera camera, uint propertyId)
        {
            try
            {
                return IsSupported(camera) ? camera.GetPropertyRange(propertyId) : NoRange;
            }
            catch (CameraSdkException)
            {
                return NoRange;
            }
        }

        /// <summary>
        /// Moves the lens to the encoder target, kept within the encoder range.
        /// </summary>
        internal void SetEncoderTarget(SdkCamera camera, int encoderTarget)
        {
            if (!IsSupported(camera))
            {
                return;
            }
            try
            {
                var range = camera.GetPropertyRange(PropertyIds.FocusEncoderTarget);
                // Out-of-range targets are pulled to the nearest limit: with a range of 0 to 5000,
                // 6000 becomes 5000 and -10 becomes 0.
                camera.SetProperty(PropertyIds.FocusEncoderTarget, new PropertyValue(Math.Clamp(encoderTarget, range.Minimum, range.Maximum)));
            }
            catch (CameraSdkException ex)
            {
                // Failures are only logged; the caller gets no signal that the lens did not move.
                Logger.LogWarning("Focus of camera {0} could not be set: {1}", camera.SerialNumber, ex.Message);
            }
        }
    }
}
