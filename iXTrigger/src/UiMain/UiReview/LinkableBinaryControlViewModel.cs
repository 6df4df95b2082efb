/*
 * Linkable control whose increment and decrement buttons carry the fixed labels "Aut" and "Man".
 * LinkedPropertyController also toggles its EnableControl and turns it on only when exactly one of
 * the two directions is allowed.
 */
using P1.CameraSdk;
using System.Windows;
using InSight.UiMain.UiCamera.Properties;
using Caliburn.Micro;
using P1WindowsFoundation.KeyboardManager;

namespace iXTrigger.UiMain.UiReview
{
    class LinkableBinaryControlViewModel : LinkableControlViewModel
    {
        #region Constructor

        public LinkableBinaryControlViewModel(string cameraSerialNo, Camera camera, uint propertyId, string name = null)
            : base(cameraSerialNo, camera, propertyId, name)
        {

        }

        #endregion

        #region Properties

        public string IncrementName { get; } = "Aut";
        public string DecrementName { get; } = "Man";
#endregion
    }
}
