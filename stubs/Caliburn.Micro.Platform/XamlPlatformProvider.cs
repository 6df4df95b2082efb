// Stand-in for Caliburn.Micro's WPF platform part: the WPF platform provider behind Execute,
// ViewAware (view loaded / ready) and Screen.TryCloseAsync.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    internal class XamlPlatformProvider : IPlatformProvider
    {
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private readonly bool _inDesignMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public bool InDesignMode => _inDesignMode;

        public bool PropertyChangeNotificationsOnUIThread => true;

        public void BeginOnUIThread(Action action)
        {
            _dispatcher.BeginInvoke(action);
        }

        public Task OnUIThreadAsync(Func<Task> action)
        {
            return _dispatcher.CheckAccess() ? action() : _dispatcher.InvokeAsync(action).Task.Unwrap();
        }

        public void OnUIThread(Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _dispatcher.Invoke(action);
            }
        }

        public object GetFirstNonGeneratedView(object view)
        {
            return View.GetFirstNonGeneratedView(view);
        }

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (view is not FrameworkElement element)
            {
                return;
            }
            if (element.IsLoaded)
            {
                handler(element);
                return;
            }

            RoutedEventHandler onLoaded = null;
            onLoaded = (_, _) =>
            {
                element.Loaded -= onLoaded;
                handler(element);
            };
            element.Loaded += onLoaded;
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (view is not FrameworkElement element)
            {
                return;
            }

            EventHandler onLayoutUpdated = null;
            onLayoutUpdated = (_, _) =>
            {
                element.LayoutUpdated -= onLayoutUpdated;
                handler(element);
            };
            element.LayoutUpdated += onLayoutUpdated;
        }

        /// <summary>
        /// Closes the windows among the model's views; a dialog gets the dialog result.
        /// </summary>
        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            return _ =>
            {
                // This stub closes only views that are Windows. Caliburn.Micro also closes a view
                // with an IsOpen property, such as a Popup, by setting that property to false.
                foreach (var window in views.OfType<Window>().ToList())
                {
                    if (dialogResult.HasValue && View.GetIsDialog(window))
                    {
                        window.DialogResult = dialogResult;
                    }
                    else
                    {
                        window.Close();
                    }
                }
                return Task.CompletedTask;
            };
        }
    }
}
