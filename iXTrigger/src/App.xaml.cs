/*
 * Sets up the application process: it fixes the culture to en-US, derives each working folder
 * under the shared program-data directory and creates any that are missing, starts a background
 * sweep of old log and temp files, wires window-position persistence into UiWindow, and opens a
 * timestamped main log. The constructor computes the folder paths once and exposes them as
 * properties through IApplicationContext. Registered windows are kept in a list so their positions
 * can be reset together, and the tracked layout is saved on exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using InSight;
using P1Infrastructure;
using P1Infrastructure.Logging;
using P1Infrastructure.Utils;
using P1WindowsFoundation.UiCommon;
using RestoreWindowPlace;

namespace iXTrigger
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : IApplicationContext
    {
        public App()
        {
            // Force application to always use an en-US locale. This ensures the use of a culture that
            // is invariant with Insight scripting and the us of the "." character as a decimal separator
            var cultureInfo = CultureInfo.CreateSpecificCulture("en-US");
            // Both the defaults for new threads and the current thread are set: the defaults cover
            // threads created later, including the Task.Run cleanup, while the already running UI
            // thread keeps its own culture unless changed directly.
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;

            ProgramId = ProgramType.InspectionStation;
            ProgramName = "iX Trigger";
            // Removing spaces turns "iX Trigger" into "iXTrigger", which names the folder under
            // common application data.
            ProgramShortName = ProgramName.Replace(" ", "");
            // Set folder references considering installs for different users (e.g. different computer domains)
            var commonProgramFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + ProgramShortName;
            ConfigFolder = commonProgramFolder + "\\Config";
            ConfigBackupFolder = commonProgramFolder + "\\Config\\Backup";
            DebugLogFolder = commonProgramFolder + "\\Logs";
            RecipeFolder = commonProgramFolder + "\\Recipes";
            ColorProfileFolder = commonProgramFolder + "\\ColorProfiles";
            FilmCurveFolder = commonProgramFolder + "\\FilmCurves";
            CurrentProject = commonProgramFolder + "\\CurrentProject";
            GeometricCalibrationsFolder = commonProgramFolder + "\\GeometricCalibrations";
            TempFolder = commonProgramFolder + "\\Temp";
            CameraLogFolder = commonProgramFolder + "\\CameraLogs";

            // This must be checked before any directory is created below; checked afterwards, it
            // would always be false.
            if (Directory.Exists(commonProgramFolder))
                FirstTimeRun = false;
            else
                FirstTimeRun = true;

            // Folders are created outer to inner so Config exists before Config\Backup;
            // CreateDirectory would also create missing parents, but those parents would then not
            // get the permission rule.
            try
            {
                CreateDirectoryIfItDoesNotExist(commonProgramFolder);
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
                // After the message, the exception is rethrown so construction fails rather than
                // running without the folders.
                System.Windows.MessageBox.Show("Fatal error: application cannot create files in\n" + commonProgramFolder + "\n\nCheck access rights or run as administrator");
                throw;
            }

            // Cleanup runs on a thread-pool task whose result is discarded, so startup does not
            // wait for it; each method catches its own exceptions and logs a warning.
            _ = Task.Run(() =>
            {
                HandleLogFilesOnStartup();
                CleanTempFolder();
            });

            // Window layout is stored in ui.config in the config folder; the delegate lets
            // UiWindow register each window here, which tracks its placement and adds it to
            // _windows.
            WindowPlace = new WindowPlace(ConfigFolder + "\\ui.config");
            UiWindow.RegisterWindow = RegisterWindowPlace;

            // Dots replace colons in the time because colons are not allowed in Windows file
            // names; the timestamp gives each launch its own log file.
            var fileFriendlyDateTimeText = $"MainLog {DateTime.Now:yyyy-MM-dd HH.mm.ss}.txt";
            Logger.MainLogSetup(DebugLogFolder, "", fileFriendlyDateTimeText);
        }

        /// <summary>
        /// Deletes files directly in TempFolder, not in subfolders, whose creation time is more
        /// than 30 days before now; the first failure stops the loop, is logged as a warning, and
        /// leaves the remaining files in place.
        /// </summary>
        private void CleanTempFolder()
        {
            try
            {
                var tempFiles = Directory.GetFiles(TempFolder);
                foreach (var filePath in tempFiles)
                {
                    var fi = new FileInfo(filePath);
                    if (fi.CreationTime < DateTime.Now.AddDays(-30))
                        fi.Delete();
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not delete old temp files. " + e.Message);
            }
        }

        /// <summary>
        /// Applies the same 30-day rule to the log folder, except that a file named exactly
        /// MainLog.txt is kept regardless of age.
        /// </summary>
        private void HandleLogFilesOnStartup()
        {
            try
            {
                var logFiles = Directory.GetFiles(DebugLogFolder);
                foreach (var filePath in logFiles)
                {
                    var fi = new FileInfo(filePath);
                    if (fi.CreationTime < DateTime.Now.AddDays(-30) && fi.Name != "MainLog.txt")
                        fi.Delete();
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not delete old MainLog files. " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when it created the folder; a null path or an existing folder returns
        /// false and leaves permissions untouched, so the rule is applied just once, at creation.
        /// </summary>
        private bool CreateDirectoryIfItDoesNotExist(string folder)
        {
            if ((folder != null) && (!Directory.Exists(folder)))
            {
                Directory.CreateDirectory(folder);
                SetDirectoryPermission(folder);
                return true;
            }

            return false;
        }

        private void SetDirectoryPermission(string folder)
        {
            // Grants full control to the Everyone group (the world SID translated to its account
            // name) with ObjectInherit plus InheritOnly, so the rule applies to files created
            // inside the folder, not to the folder itself or its subfolders.
            FileSystemAccessRule accessRule = new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)),
                FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow);

            DirectoryInfo dInfo = new DirectoryInfo(folder);
            // The rule is added to the folder's existing access list rather than replacing it, and
            // takes effect only once written back with SetAccessControl.
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(accessRule);
            dInfo.SetAccessControl(dSecurity);
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // Saving here persists the layout tracked during the session on a normal exit.
            base.OnExit(e);
            WindowPlace.Save();
        }

        public WindowPlace WindowPlace { get; }
        public void RegisterWindowPlace(System.Windows.Window window, string windowId)
        {
            WindowPlace.Register(window, windowId);
            _windows.Add(window);
        }
        /// <summary>
        /// Puts every registered window in normal state at the top-left of the primary screen's
        /// working area, then saves so the reset layout is persisted.
        /// </summary>
        public void RestoreWindowsPositions()
        {
            var desktopWorkingArea = System.Windows.SystemParameters.WorkArea;
            foreach (var window in _windows)
            {
                // Dispatcher.Invoke runs each change on the window's own thread and blocks until
                // it is done, so this method can be called from any thread.
                window.Dispatcher.Invoke(() =>
                {
                    window.WindowState = System.Windows.WindowState.Normal;
                    window.Left = desktopWorkingArea.Left;
                    window.Top = desktopWorkingArea.Top;
                });
            }
            WindowPlace.Save();
        }

        /// <summary>
        /// Filled by RegisterWindowPlace and read by RestoreWindowsPositions.
        /// </summary>
        List<System.Windows.Window> _windows = new List<System.Windows.Window>();
        public InSight.ProgramOptions.ProgramEdition DefaultEdition => InSight.ProgramOptions.ProgramEdition.FlagsTrigger;
        public bool FirstTimeRun { get; }
        public ProgramType ProgramId { get; }
        public string ProgramName { get; }
        public string ProgramShortName { get; }
        public string ConfigFolder { get; }
        public string ConfigBackupFolder { get; }
        public string DebugLogFolder { get; }
        public string RecipeFolder { get; }
        public string CurrentProject { get; }
        public string GeometricCalibrationsFolder { get; set; }
        public string TempFolder { get; }
        public string CameraLogFolder { get; }
        public string ColorProfileFolder { get; }
        public string FilmCurveFolder { get; }
        public string RegistrationFolder { get; }
    }
}
