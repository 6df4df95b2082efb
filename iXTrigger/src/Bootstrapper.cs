/*
 * Starts the Caliburn.Micro framework for the application. The constructor calls Initialize, which
 * runs Configure to build the dependency container and binding conventions; the GetInstance,
 * GetAllInstances and BuildUp overrides then route Caliburn's lookups to that container. On
 * startup it reads the entry assembly version, shows a splash screen with the version and program
 * name, passes both to IXTriggerConfigurator, and closes the splash once that constructor returns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Caliburn.Micro;
using InSight;
using static InSight.ProgramOptions;
using InSight.UiSplashScreen;
using P1Infrastructure;
using P1Infrastructure.Logging;
using P1Infrastructure.Utils;
using P1WindowsFoundation.Logging;
using P1WindowsFoundation.UiCommon;

#nullable enable

namespace iXTrigger
{
    public class Bootstrapper : BootstrapperBase
    {
        /// <summary>
        /// Assigned in Configure; the null-forgiving initializer holds because Initialize runs
        /// Configure before Caliburn asks for any instance.
        /// </summary>
        private SimpleContainer _container = null!;

        /// <summary>
        /// Passing true attaches Caliburn to the running Application's startup and exit events,
        /// which is how OnStartup gets called.
        /// </summary>
        public Bootstrapper()
            : base(true)
        {
            Logger.LogInformation("Caliburn logging is disabled - enable in Bootstrapper.cs");

            Initialize();
        }


        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            var assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            Logger.LogDebug(assemblyVersion?.ToString());
            SemanticVersion.InitVersion(assemblyVersion);
            var versionData = new ApplicationVersion
            {
                major = SemanticVersion.Version.Major,
                minor = SemanticVersion.Version.Minor,
                build = SemanticVersion.Version.Build,
                copyright = "© 2026",
                releaseType = ""
            };
            // Version 0.0.0 is labelled Debug; if any of the three parts is nonzero, e.g. 1.0.0,
            // releaseType stays empty.
            if (versionData.major == 0 && versionData.minor == 0 && versionData.build == 0)
                versionData.releaseType = "Debug";
            // The cast requires Application.Current to implement IApplicationContext, as App does;
            // a null name falls back to "iXTrigger".
            var programName = ((IApplicationContext)Application.Current).ProgramName ?? "iXTrigger";
            var bitmapImage = new BitmapImage(new Uri("pack://application:,,,/iXTrigger;component/iXTriggerSplashScreen.png"));
            // Freezing makes the image read-only, so it can be used from a thread other than the
            // one that created it.
            bitmapImage.Freeze();
            var splashScreenController = new SplashScreenController(
                versionData.major,
                versionData.minor,
                versionData.build,
                versionData.releaseType,
                versionData.copyright,
                programName,
                bitmapImage);

            // The configurator's constructor does the startup work, and the splash closes only
            // after it returns, so the splash stays visible for the whole of that work.
            new IXTriggerConfigurator(splashScreenController, programName, versionData, e);

            splashScreenController.CloseSplashScreen();
        }

        protected override void Configure()
        {
            _container = new SimpleContainer();

            // PerRequest gives a new view-model instance on every resolution instead of sharing
            // one.
            _container.PerRequest<InSight.UiImagesPanel.ImagesPanelViewModel>();
            _container.PerRequest<InSight.UiMain.UiThumbnailView.ThumbnailViewModel>();
            _container.PerRequest<InSight.UiMain.UiImageInfoView.ImageInfoViewModel>();

            Logger.LogInformation("Modify TextBoxes to only update when losing focus");

            // Instruct Caliburn to find additional assemblies to search when locating class definitions.
            // Specifically, P1WindowsFoundation includes UI elements, e.g. message box, that can also be associated with elements in this assembly.
            AssemblySource.Instance.Add(typeof(P1WindowsFoundation.UiMessageBox.MessageBoxView).Assembly);

            // TextBox bindings push their value to the source only when focus leaves the box, so
            // typing "12.5" updates the source once instead of for "1", "12", "12." and "12.5";
            // every other element updates on each property change.
            ConventionManager.ApplyUpdateSourceTrigger = (bindableProperty, element, binding, info) =>
            {
                if (element is System.Windows.Controls.TextBox)
                {
                    binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
                }
                else
                {
                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                }
            };
        }

        /// <summary>
        /// These three overrides rely on Configure having run; called earlier, _container would
        /// still be null.
        /// </summary>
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
