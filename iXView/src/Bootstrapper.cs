/*
 * Caliburn.Micro bootstrapper for the application. The constructor's Initialize call leads to
 * Configure, which creates the container and sets the binding update rule. OnStartup reads the
 * entry assembly version, shows a splash screen and runs IXViewConfigurator while the splash is
 * visible, then closes the splash. GetInstance, GetAllInstances and BuildUp forward to the
 * container.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Caliburn.Micro;
using InSight;
using P1Infrastructure.Logging;
using P1Infrastructure.Utils;
using P1WindowsFoundation.UiMessageBox;
using System;
using System.Windows.Media.Imaging;

namespace iXView
{
    public class Bootstrapper : BootstrapperBase
    {
        /// <summary>
        /// Created in Configure; the three resolution overrides use it and so depend on Configure
        /// having run.
        /// </summary>
        private SimpleContainer _container;

        public Bootstrapper() : base(true)
        {
            Logger.LogInformation("Caliburn logging is disabled - enable in Bootstrapper.cs");

            // Initialize is what leads Caliburn to call Configure.
            Initialize();
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            // Version is null when there is no entry assembly, and is logged and passed on as
            // null.
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            Logger.LogDebug(version?.ToString());
            SemanticVersion.InitVersion(version);

            var revInfo = new ApplicationVersion
            {
                major = SemanticVersion.Version.Major,
                minor = SemanticVersion.Version.Minor,
                build = SemanticVersion.Version.Build,
                copyright = "© 2026",
                releaseType = ""
            };

            // A version of 0.0.0 is labelled "Debug"; any other version keeps an empty release
            // type.
            if (revInfo.major == 0 && revInfo.minor == 0 && revInfo.build == 0)
                revInfo.releaseType = "Debug";

            // The cast requires the running Application to implement IApplicationContext, as App
            // does.
            var name = ((IApplicationContext)Application.Current).ProgramName;

            BitmapImage splashBitmap = new BitmapImage(new Uri("pack://application:,,,/iXView;component/iXViewSplashScreen.png"));
            // Freezing makes the bitmap read-only and usable from other threads.
            splashBitmap.Freeze();

            var splashScreenController = new InSight.UiSplashScreen.SplashScreenController(
                revInfo.major,
                revInfo.minor,
                revInfo.build,
                revInfo.releaseType,
                revInfo.copyright,
                name,
                splashBitmap);

            // The configurator does its work in the constructor and the instance is not kept. If
            // it throws, the splash screen is not closed here.
            new IXViewConfigurator(splashScreenController, name, revInfo, e);
            splashScreenController.CloseSplashScreen();
        }

        protected override void Configure()
        {
            _container = new SimpleContainer();

            Logger.LogInformation("Modify TextBoxes to only update when losing focus");

            // Lets Caliburn find views in the assembly that holds MessageBoxView.
            AssemblySource.Instance.Add(typeof(MessageBoxView).Assembly);
            // A TextBox bound by convention pushes its value to the view model only when it loses
            // focus. Every other element updates on each property change.
            ConventionManager.ApplyUpdateSourceTrigger = (bindableProperty, element, binding, info) =>
            {
                if (element is TextBox)
                {
                    binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
                }
                else
                {
                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                }
            };
        }
        protected override object GetInstance(Type service, string key)
        {
            return _container.GetInstance(service, key);
        }

        protected override IEnumerable<object> GetAllInstances(Type service)
        {
            return _container.GetAllInstances(service);
        }

        protected override void BuildUp(object instance)
        {
            _container.BuildUp(instance);
        }
    }
}
