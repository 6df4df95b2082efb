/*
 * Builds the licence window's text once, in the constructor, from LicenseManager. Availability of
 * the iX_Advanced feature decides between licensed and not licensed, and the feature's expiration
 * date, if there is one, is added to the licensed text. The raw licence data is shown as the
 * library reads it, and Close asks the window to close itself.
 */
using P1License;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiCommon;

namespace InSight.UiLicense
{
    /// <summary>
    /// The licence window: shows whether this computer holds the licence the program needs, as the
    /// licence library reports it.
    /// </summary>
    public class LicenseViewModel : UiWindow
    {
        public LicenseViewModel(IPreviewKeyboardHandler keyboardHandler, string programName)
            : base("LicenseWindow", programName + " - License", keyboardHandler)
        {
            var feature = LicenseManager.Feature.iX_Advanced;
            var expirationDate = LicenseManager.GetFeatureExpirationDate(feature);
            // The expiration date is read beforehand but used only when the feature is available.
            if (!LicenseManager.IsFeatureAvailable(feature))
            {
                LicenseStatus = $"{programName} is not licensed on this computer (feature {feature} missing).";
            }
            else
            {
                // A null expiration date gives the text without a date; otherwise the date is
                // shown in short date form.
                LicenseStatus = expirationDate == null
                    ? $"{programName} is licensed."
                    : $"{programName} is licensed until {expirationDate.Value.ToShortDateString()}.";
            }

            LicenseData = LicenseManager.ReadData();
        }

        public string LicenseStatus { get; }

        public string LicenseData { get; }

        public void Close()
        {
            TryCloseAsync();
        }
    }
}
