/*
 * Sets up the application object: it fixes the process culture to en-US, derives every data folder
 * path from the common application data directory, and creates any missing folders with an added
 * access rule. It then starts a background pass that deletes files older than 30 days from the log
 * and temp folders, loads window placement and opens the main log. Windows register themselves
 * through the UiWindow.RegisterWindow hook, which points at RegisterWindowPlace. They are tracked
 * so that RestoreWindowsPositions can reset them. Placement is saved again on exit. The folder and
 * name properties implement IApplicationContext, which other code reads by casting
 * Application.Current.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Threading.Tasks;
using InSight;
using static InSight.ProgramOptions;
using P1Infrastructure.Logging;
using System.Security.Principal;
using System.IO;
using System.Security.AccessControl;
using RestoreWindowPlace;
using System.Collections.Generic;
using P1WindowsFoundation.UiCommon;

namespace iXView
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, IApplicationContext
    {
        /// <summary>
        /// Windows passed to RegisterWindowPlace, kept so RestoreWindowsPositions can move them;
        /// this class only adds to the list.
        /// </summary>
        private readonly List<Window> _windows = new();

        public App()
        {
            // Prevent numbers from display different than '.' as decimal separator on some of the customer PC's.
            // Workaround until we can be sure all PC's have the culture settings right by some checking using a early splash screen.
            var newCulture = CultureInfo.CreateSpecificCulture("en-US");
            // The defaults cover threads with no explicitly set culture, such as the Task.Run work
            // below, while the next two lines change the current thread at once.
            CultureInfo.DefaultThreadCurrentCulture = newCulture;
            CultureInfo.DefaultThreadCurrentUICulture = newCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = newCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = newCulture;

            ProgramId = ProgramType.iXView;
            ProgramName = "iX View";
            // "iX View" becomes "iXView", the folder name used for all paths below.
            ProgramShortName = ProgramName.Replace(" ", "");

            // Every folder below is a child of this base, e.g. the common data folder plus
            // \iXView\Config.
            var sProgramPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            sProgramPath = sProgramPath + "\\" + ProgramShortName;
            ConfigFolder = sProgramPath + "\\Config";
            ConfigBackupFolder = sProgramPath + "\\Config\\Backup";
            DebugLogFolder = sProgramPath + "\\Logs";
            RecipeFolder = sProgramPath + "\\Recipes";
            ColorProfileFolder = sProgramPath + "\\ColorProfiles";
            FilmCurveFolder = sProgramPath + "\\FilmCurves";
            CurrentProject = sProgramPath + "\\CurrentProject";
            GeometricCalibrationsFolder = sProgramPath + "\\GeometricCalibrations";
            TempFolder = sProgramPath + "\\Temp";
            CameraLogFolder = sProgramPath + "\\CameraLogs";
            // The registration folder sits outside the program's own base folder.
            RegistrationFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Examplesoft\\Registrations";

            // Must be read before the folders are created, because afterwards the base folder
            // always exists and this would be false.
            FirstTimeRun = !Directory.Exists(sProgramPath);

            try
            {
                // The order matters: parents are created before their children, e.g. Config before
                // Config\Backup. CreateDirectory would create the parent silently, and
                // SetDirectoryPermission only runs for the folder passed in when that folder is
                // new, so a parent created that way would not get the rule.
                CreateDirectoryIfItDoesNotExist(RegistrationFolder);
                CreateDirectoryIfItDoesNotExist(sProgramPath);
                CreateDirectoryIfItDoesNotExist(ConfigFolder);
                CreateDirectoryIfItDoesNotExist(ConfigBackupFolder);
                CreateDirectoryIfItDoesNotExist(DebugLogFolder);
                CreateDirectoryIfItDoesNotExist(RecipeFolder);
                CreateDirectoryIfItDoesNotExist(ColorProfileFolder);
                CreateDirectoryIfItDoesNotExist(FilmCurveFolder);
                CreateDirectoryIfItDoesNotExist(CurrentProject);
                CreateDirectoryIfItDoesNotExist(GeometricCalibrationsFolder);
                CreateDirectoryIfItDoesNotExist(TempFolder);
                CreateDirectoryIfItDoesNotExist(CameraLogFolder);
            }
            catch (Exception)
            {
                // Failing to create a folder or to set its permissions shows this message, then
                // rethrows so construction of the application fails.
                MessageBox.Show("Fatal error: application cannot create files in\n" + sProgramPath + "\n\nCheck access rights or run as administrator");
                throw;
            }

            // Cleanup runs off the UI thread. Both methods catch their own exceptions and only log
            // a warning, so a failure here never reaches startup.
            Task.Run(() => {
                HandleLogFilesOnStartup();
                CleanTempFolder();
            });

            WindowPlace = new WindowPlace(ConfigFolder + "\\ui.config");
            UiWindow.RegisterWindow = RegisterWindowPlace;

            // Gives each run a new file named like "MainLog yyyy-MM-dd HH.mm.ss.txt", using dots
            // because colons are not allowed in Windows file names.
            var logFilename = $"MainLog {DateTime.Now:yyyy-MM-dd HH.mm.ss}.txt";
            Logger.MainLogSetup(DebugLogFolder, "", logFilename);
        }

        private void CleanTempFolder()
        {
            try
            {
                var allFiles = Directory.GetFiles(TempFolder);
                foreach (var filename in allFiles)
                {
                    var fileInfo = new FileInfo(filename);
                    // Only top-level files are checked. A file created 31 days ago is deleted, one
                    // created 29 days ago is kept.
                    if (fileInfo.CreationTime < DateTime.Now.AddDays(-30))
                    {
                        // An exception from any delete ends the loop in the catch below, so the
                        // remaining files wait for the next start.
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not delete old temp files. " + exception.Message);
            }
        }

        private void HandleLogFilesOnStartup()
        {
            try
            {
                var allFiles = Directory.GetFiles(DebugLogFolder);
                foreach (var filename in allFiles)
                {
                    var fileInfo = new FileInfo(filename);
                    // A file named exactly MainLog.txt is kept whatever its age, while the
                    // timestamped MainLog files are removed like the rest.
                    if (fileInfo.CreationTime < DateTime.Now.AddDays(-30) && fileInfo.Name != "MainLog.txt")
                    {
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not delete old MainLog files. " + exception.Message);
            }
        }
        /// <summary>
        /// Ignore if the path is null
        /// </summary>
        private bool CreateDirectoryIfItDoesNotExist(string folder)
        {
            // A null path or an existing folder returns false and leaves the folder's permissions
            // unchanged.
            if (folder != null && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                SetDirectoryPermission(folder);
                return true;
            }
            return false;
        }

        private void SetDirectoryPermission(string folder)
        {
            // Grants the world SID (Everyone) full control. ObjectInherit with InheritOnly makes
            // the rule apply to files created inside the folder, but not to the folder itself or
            // to subfolders.
            var allowEveryoneRule = new FileSystemAccessRule(
                                  new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)),
                                  FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
            var directoryInfo = new DirectoryInfo(folder);
            var directorySecurity = directoryInfo.GetAccessControl();
            directorySecurity.AddAccessRule(allowEveryoneRule);
            directoryInfo.SetAccessControl(directorySecurity);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Placement is saved after the base exit handling.
            base.OnExit(e);

            WindowPlace.Save();
        }

        public void RegisterWindowPlace(Window window, string windowId)
        {
            // windowId is the key under which this window's placement is stored and restored.
            WindowPlace.Register(window, windowId);
            _windows.Add(window);
        }

        public void RestoreWindowsPositions()
        {
            // WorkArea is the primary screen's area excluding the taskbar.
            var desktopWorkingArea = SystemParameters.WorkArea;
            foreach (var window in _windows)
            {
                // Invoke runs the change synchronously on each window's own dispatcher, so this
                // method can be called from any thread.
                window.Dispatcher.Invoke(() =>
                {
                    // Set to Normal first so that the new Left and Top also apply to a window that
                    // was maximized or minimized.
                    window.WindowState = WindowState.Normal;
                    window.Left = desktopWorkingArea.Left;
                    window.Top = desktopWorkingArea.Top;
                });
            }
            // Persists the reset positions so they survive a restart.
            WindowPlace.Save();
        }

        #region IApplicationContext

        /// <summary>
        /// Persistent application ID. Used in licensing and software updates
        /// </summary>
        public ProgramType ProgramId { get; }

        /// <summary>
        /// Always Professional.
        /// </summary>
        public ProgramEdition DefaultEdition => ProgramEdition.Professional;

        /// <summary>
        /// Name of the application. Used in titles
        /// </summary>
        public string ProgramName { get; }

        /// <summary>
        /// Name of the application without whitespaces. Used in file/directory names
        /// </summary>
        public string ProgramShortName { get; }

        /// <summary>
        /// Is true only the first time the program is run
        /// </summary>
        public bool FirstTimeRun { get; }

        /// <summary>
        /// Folder paths are fixed in the constructor and are read-only here.
        /// </summary>
        public string ConfigFolder { get; }
        public string ConfigBackupFolder { get; }
        public string DebugLogFolder { get; }
        public string RecipeFolder { get; }

        /// <summary>
        /// Do not use. Use the latest opened project.
        /// </summary>
        public string CurrentProject { get; }

        /// <summary>
        /// Will be set during startup.
        /// </summary>
        public string GeometricCalibrationsFolder { get; set; }

        public string TempFolder { get; }
        public string ColorProfileFolder { get; }
        public string FilmCurveFolder { get; }
        public string RegistrationFolder { get; }
        public string CameraLogFolder { get; }

        /// <summary>
        /// Created in the constructor before any window can register; used by registration, restore
        /// and exit.
        /// </summary>
        public WindowPlace WindowPlace { get; }

        #endregion

    }
}
