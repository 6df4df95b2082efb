/*
 * Backs a custom window title bar: it holds the title, project text and button visibilities for
 * the view to bind, and it controls the wrapped window's state. The constructor subscribes to the
 * window's Loaded and StateChanged events, and both lead to RefreshMaximizeRestoreButton, which
 * picks the maximize or restore button from the current WindowState. The click handlers only set
 * WindowState, so the button swap after a click comes from the StateChanged subscription. The
 * window icon is read from an .ico file in the application's base directory and set when the
 * window loads.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using P1Infrastructure.Logging;
using P1WindowsFoundation.UiCommon;
using Application = System.Windows.Application;

namespace P1WindowsFoundation.UiTitleBar;

public class TitleBarViewModel : PropertyChangedBase
{
    public TitleBarViewModel(UiWindow uiWindow, Action closeButtonDelegate, bool showMaximize, string iconName = "")
    {
        _uiWindow = uiWindow;
        _closeButtonDelegate = closeButtonDelegate;
        _showMaximize = showMaximize;
        _title = uiWindow.WindowTitle;
        _project = "";
        string defaultName = AppDomain.CurrentDomain.FriendlyName;
        // An empty iconName falls back to the app domain's friendly name, so the icon file is
        // always looked up under some name.
        _iconName = iconName == "" ? defaultName : iconName;

        _uiWindow.Window.Loaded += Window_Loaded;
        _uiWindow.Window.StateChanged += Window_StateChanged;

        // Loaded has already fired for a window that is loaded, so the button state and the icon
        // must be set here or they stay at their defaults.
        if (_uiWindow.Window.IsLoaded)
        {
            RefreshMaximizeRestoreButton();
            _uiWindow.Window.Icon = this.IconImageSource;
        }
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        OnStateChanged();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshMaximizeRestoreButton();
        _uiWindow.Window.Icon = this.IconImageSource;
    }

    public void OnMinimizeButtonClick()
    {
        _uiWindow.Window.WindowState = WindowState.Minimized;
    }

    public void OnMaximizeRestoreButtonClick()
    {
        // Only Maximized goes back to Normal; any other state, including Minimized, goes to
        // Maximized.
        if (_uiWindow.Window.WindowState == WindowState.Maximized)
        {
            _uiWindow.Window.WindowState = WindowState.Normal;
        }
        else
        {
            _uiWindow.Window.WindowState = WindowState.Maximized;
        }
    }

    public void OnCloseButtonClick()
    {
        // With a null delegate the close button does nothing, because the view model never closes
        // the window itself.
        _closeButtonDelegate?.Invoke();
    }

    /// <summary>
    /// With ShowMaximize on, exactly one of the two buttons is Visible. With it off, both are
    /// Hidden rather than Collapsed, so they still keep their layout space. ResizeMode is set only
    /// in the first branch; the second leaves it unchanged.
    /// </summary>
    private void RefreshMaximizeRestoreButton()
    {
        if (this.ShowMaximize)
        {
            if (_uiWindow.Window.WindowState == WindowState.Maximized)
            {
                MaximizeButtonVisibility = Visibility.Collapsed;
                RestoreButtonVisibility = Visibility.Visible;
            }
            else
            {
                MaximizeButtonVisibility = Visibility.Visible;
                RestoreButtonVisibility = Visibility.Collapsed;
            }

            _uiWindow.Window.ResizeMode = ResizeMode.CanResize;
        }
        else
        {
            MaximizeButtonVisibility = Visibility.Hidden;
            RestoreButtonVisibility = Visibility.Hidden;
        }
    }

    /// <summary>
    /// This is public so callers can force the same refresh that the StateChanged handler runs.
    /// </summary>
    public void OnStateChanged()
    {
        RefreshMaximizeRestoreButton();
    }
    private Visibility _maximizeButtonVisibility;

    public Visibility MaximizeButtonVisibility
    {
        get => _maximizeButtonVisibility;
        // Caliburn's Set raises PropertyChanged only when the value actually changes.
        set => Set(ref _maximizeButtonVisibility, value);
    }

    private Visibility _restoreButtonVisibility;

    public Visibility RestoreButtonVisibility
    {
        get => _restoreButtonVisibility;
        set => Set(ref _restoreButtonVisibility, value);
    }

    private Visibility _minimizeButtonVisibility;

    public Visibility MinimizeButtonVisibility
    {
        get => _minimizeButtonVisibility;
        set => Set(ref _minimizeButtonVisibility, value);
    }

    private bool _showMaximize;

    public bool ShowMaximize{ get => _showMaximize;
        set
        {
            Set(ref _showMaximize, value);
            NotifyOfPropertyChange(() => ShowMaximize);
        }
    }
    private Visibility _closeButtonVisibility;

    public Visibility CloseButtonVisibility
    {
        get => _closeButtonVisibility;
        set => Set(ref _closeButtonVisibility, value);
    }

    private string _title;

    public string WindowTitle
    {
        get => _title;
        set => Set(ref _title, value);
    }

    private string _project;

    public string OpenProject
    {
        get => _project;
        set
        {
            Set(ref _project, value);
            NotifyOfPropertyChange(() => OpenProject);
        }
    }

    private bool _isProjectRed;

    public bool IsProjectRed
    {
        get => _isProjectRed;
        set => Set(ref _isProjectRed, value);
    }

    private UiWindow _uiWindow;

    private string _iconName;

    /// <summary>
    /// A new BitmapSource is built on each read. It returns null when the icon name is empty or
    /// when loading the file fails, and such a failure is logged, not thrown.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource IconImageSource
    {
        get
        {
            try
            {
                if (string.IsNullOrEmpty(_iconName))
                {
                    return null;
                }

                // The path is BaseDirectory + "/" + name + ".ico". The using block disposes the
                // drawing Icon when the getter returns, after its handle has been used to build
                // the bitmap.
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(AppDomain.CurrentDomain.BaseDirectory + "/" + _iconName + ".ico");

                // Int32Rect.Empty takes the whole icon, and the empty size options keep its native
                // size.
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Exception ex)
            {
                Logger.LogError("MainWindowViewModel: failed getting the application icon. " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Supplied by the owner and run on close clicks; it decides how the window is closed.
    /// </summary>
    private Action _closeButtonDelegate;

}
