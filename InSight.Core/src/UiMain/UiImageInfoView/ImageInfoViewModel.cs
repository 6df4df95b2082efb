/*
 * Drives the single image page. Setting Image refreshes the name and metadata bindings and starts
 * a preview render, and SetConvertConfig swaps the config that renders use and can also write it
 * into the recipe. RenderPreview applies the camera's geometric calibration on the calling thread,
 * renders on a pool thread and hands the result back to the UI thread, where a shared counter
 * drops stale results. Navigation and the thumbnail view are delegates from the owner, and
 * FileSettingsControls reports its recipe changes through the same OnUpdateRecipe callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Caliburn.Micro;
using InSight.Calibrations;
using InSight.EventGroups;
using InSight.ImageFiles;
using InSight.Preview;
using InSight.Process;
using InSight.Project;
using P1.ImageSdk;
using P1Infrastructure.Logging;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.Window;

namespace InSight.UiMain.UiImageInfoView
{
    /// <summary>
    /// The single image page: Image rendered with the convert config SetConvertConfig gave (the
    /// selected process recipe's, with the camera's geometric calibration put in), its file name
    /// and metadata, and previous/next/thumbnails. OnUpdateRecipe gets every recipe this page
    /// changes.
    /// </summary>
    public class ImageInfoViewModel : MainWindowContents
    {
        private const double PreviewScale = 0.25;
        private const int PreviewWidth = 1600;

        private readonly GeometricCalibrationManager _calibrationManager;
        private readonly Action _showThumbnails;
        private readonly Action _nextImage;
        private readonly Action _previousImage;
        private ImageFile _image;
        /// <summary>
        /// Starts as an empty JSON object, the same fallback SetConvertConfig uses for a blank
        /// config, so Render always has text to deserialize.
        /// </summary>
        private string _convertConfigSerialized = "{}";
        private ImageSource _preview;
        /// <summary>
        /// Counts the renders that have been started; only the render whose number still matches
        /// when it finishes may set Preview.
        /// </summary>
        private int _renderNumber;

        public ImageInfoViewModel(string title, Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys,
            ProjectManager projectManager, ProcessManager processManager, PreviewGenerator previewGenerator,
            ImageFileManager imageFileManager, GeometricCalibrationManager calibrationManager, Action showThumbnails,
            Action nextImage, Action previousImage, Action<string, bool> selectImageForViewing,
            UiConfigurationEventGroup uiConfigurationEventGroup, AdjustmentsEventGroup adjustmentsEventGroup,
            GlobalKeyboardManager keyboardManager, IWindowManager windowManager, ProcessRecipeManager processRecipeManager,
            ProgramOptions programOptions)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
            _calibrationManager = calibrationManager;
            _showThumbnails = showThumbnails;
            _nextImage = nextImage;
            _previousImage = previousImage;
            // The lambda reads OnUpdateRecipe at call time, so a callback assigned after
            // construction still receives FileSettingsControls' changes.
            FileSettingsControls = new FileSettingsControls(uiConfigurationEventGroup, recipe => OnUpdateRecipe?.Invoke(recipe));

            Menu = new Menu(title, this);
            Menu.AddActionMenu("Previous Image", previousImage);
            Menu.AddActionMenu("Next Image", nextImage);
            // The arrow keys, pressed without modifiers, call the same delegates as the menu
            // entries.
            AddLocalViewKeys(Key.Left, previousImage, "Previous image", ModifierKeys.None);
            AddLocalViewKeys(Key.Right, nextImage, "Next image", ModifierKeys.None);
        }

        /// <summary>
        /// When left null, recipe updates from this page are dropped.
        /// </summary>
        public Action<ProcessRecipe> OnUpdateRecipe { get; set; }

        public FileSettingsControls FileSettingsControls { get; }

        public ImageFile Image
        {
            get => _image;
            set
            {
                // The notifications and the render run even when Set finds the value unchanged, so
                // assigning the same image renders it again.
                Set(ref _image, value);
                NotifyOfPropertyChange(nameof(ImageName));
                NotifyOfPropertyChange(nameof(MetaDataText));
                // Assigning null keeps the last preview, because RenderPreview returns at once
                // without an image.
                RenderPreview();
            }
        }

        public string ImageName => _image == null ? string.Empty : Path.GetFileName(_image.ScpRawPath);

        public string MetaDataText
        {
            get
            {
                var metaData = _image?.ImageData.MetaData;
                if (metaData == null)
                {
                    return string.Empty;
                }
                var text = new StringBuilder();
                text.AppendLine($"Captured: {metaData.DateTimeOriginal}");
                text.AppendLine($"Camera: {metaData.SerialNumber}");
                text.AppendLine($"ISO: {metaData.Iso}");
                // The "0.#" format prints at most one decimal, for example 5.6 or 8.
                text.AppendLine($"Aperture: {metaData.Aperture:0.#}");
                // ShutterSpeed is used as a power-of-two exponent: 7 gives 2^7 = 128, shown as
                // "1/128 s".
                text.AppendLine($"Shutter: 1/{Math.Pow(2, metaData.ShutterSpeed):0} s");
                // Latitude and longitude print with six decimals, altitude with one.
                text.Append($"GPS: {metaData.Latitude:0.000000}, {metaData.Longitude:0.000000}, {metaData.Altitude:0.0} m");
                return text.ToString();
            }
        }

        public ImageSource Preview
        {
            get => _preview;
            private set => Set(ref _preview, value);
        }

        /// <summary>
        /// Takes the convert config for the preview (updatePreview renders it now); with
        /// updateRecipe it also becomes the recipe's config and the recipe goes to OnUpdateRecipe.
        /// </summary>
        public void SetConvertConfig(ProcessRecipe processRecipe, string convertConfigSerialized, bool updatePreview, bool updateRecipe)
        {
            // Null or blank input becomes "{}", so the recipe never stores a blank config.
            _convertConfigSerialized = string.IsNullOrWhiteSpace(convertConfigSerialized) ? "{}" : convertConfigSerialized;
            // processRecipe is used only on this branch, so callers may pass null when
            // updateRecipe is false.
            if (updateRecipe)
            {
                processRecipe.ConvertConfigSerialized = _convertConfigSerialized;
                OnUpdateRecipe?.Invoke(processRecipe);
            }
            // Without updatePreview, the new config shows only at the next render, for example
            // when Image changes.
            if (updatePreview)
            {
                RenderPreview();
            }
        }

        public void PreviousImage()
        {
            _previousImage();
        }

        public void NextImage()
        {
            _nextImage();
        }

        public void ShowThumbnails()
        {
            _showThumbnails();
        }

        /// <summary>
        /// Renders in the background; a render started later wins.
        /// </summary>
        private void RenderPreview()
        {
            // A local copy, so the background task renders the image that was current at the call
            // even if Image changes meanwhile.
            var image = _image;
            if (image == null)
            {
                return;
            }
            // Increment returns the new value. Example: renders 1 and 2 start; if 1 finishes last,
            // 1 differs from 2 and its result is dropped.
            int renderNumber = Interlocked.Increment(ref _renderNumber);
            // Calibration is chosen by the metadata's serial number; when metadata is missing,
            // null is passed.
            var config = _calibrationManager.ApplyCalibration(_convertConfigSerialized, image.ImageData.MetaData?.SerialNumber);
            Task.Run(() =>
            {
                var preview = Render(image.ScpRawPath, config);
                // Preview is bound to the view, so both the check and the assignment run on the UI
                // thread.
                Execute.OnUIThread(() =>
                {
                    if (renderNumber == _renderNumber)
                    {
                        // A null from a failed render still replaces the preview when it is the
                        // latest render.
                        Preview = preview;
                    }
                });
            });
        }

        private static ImageSource Render(string path, string convertConfigSerialized)
        {
            try
            {
                // Each render deserializes its own config, and the output scale is set on that
                // object.
                var config = ConvertConfig.Deserialize(convertConfigSerialized);
                config.SetOutputScale(PreviewScale);
                return PreviewImage.Render(path, config, PreviewWidth);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not render {0}: {1}", path, ex.Message);
                return null;
            }
        }
    }
}
