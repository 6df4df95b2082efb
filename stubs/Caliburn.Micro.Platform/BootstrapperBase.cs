// Stand-in for Caliburn.Micro's WPF platform part (package Caliburn.Micro is not served; the
// Caliburn.Micro.Core package is used for everything it has).
using System;
using System.Collections.Generic;
using System.Windows;

namespace Caliburn.Micro
{
    /// <summary>
    /// Starts the framework for a WPF application: WPF platform provider, the derived class's
    /// Configure and IoC container, then OnStartup when the application starts.
    /// </summary>
    public abstract class BootstrapperBase
    {
        private readonly bool _useApplication;
        private bool _isInitialized;

        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }
            _isInitialized = true;

            PlatformProvider.Current = new XamlPlatformProvider();
            Configure();
            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;

            if (_useApplication && Application.Current != null)
            {
                Application.Current.Startup += OnStartup;
            }
        }

        protected abstract void Configure();

        protected abstract void OnStartup(object sender, StartupEventArgs e);

        protected abstract object GetInstance(Type service, string key);

        protected abstract IEnumerable<object> GetAllInstances(Type service);

        protected abstract void BuildUp(object instance);
    }
}
