// Stand-in for Caliburn.Micro's WPF platform part: shows a view model in a window.
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        Task ShowWindowAsync(object rootModel);

        Task<bool?> ShowDialogAsync(object rootModel);
    }

    public class WindowManager : IWindowManager
    {
        public async Task ShowWindowAsync(object rootModel)
        {
            var window = await CreateWindowAsync(rootModel, false);
            window.Show();
        }

        /// <summary>
        /// Shows the model modally; the task ends with the dialog result once the window closes.
        /// </summary>
        public async Task<bool?> ShowDialogAsync(object rootModel)
        {
            var window = await CreateWindowAsync(rootModel, true);
            return window.ShowDialog();
        }

        /// <summary>
        /// Locates the model's view (a view that is not a window gets one around it), binds it to
        /// the model by the conventions, attaches it, activates the model and deactivates it, as
        /// closed, when the window closes.
        /// </summary>
        private static async Task<Window> CreateWindowAsync(object rootModel, bool isDialog)
        {
            var view = ViewLocator.LocateForModel(rootModel, null);
            var window = view as Window;
            if (window == null)
            {
                window = new Window
                {
                    Content = view,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.SetValue(View.IsGeneratedProperty, true);
            }

            if (isDialog)
            {
                window.SetValue(View.IsDialogProperty, true);
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != window);
                if (owner != null)
                {
                    window.Owner = owner;
                }
            }

            if (rootModel is IHaveDisplayName && string.IsNullOrEmpty(window.Title) &&
                !BindingOperations.IsDataBound(window, Window.TitleProperty))
            {
                window.SetBinding(Window.TitleProperty, new Binding(nameof(IHaveDisplayName.DisplayName)) { Mode = BindingMode.OneWay });
            }

            ConventionManager.Bind(rootModel, window);

            if (rootModel is IDeactivate deactivate)
            {
                window.Closed += async (_, _) => await deactivate.DeactivateAsync(true);
            }
            if (rootModel is IActivate activate)
            {
                await activate.ActivateAsync();
            }
            return window;
        }
    }
}
