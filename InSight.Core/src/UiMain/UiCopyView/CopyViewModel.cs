/*
 * Copies the image files of one source folder to a chosen destination, optionally adds them to the
 * project, then asks its host to close it. The constructor takes the destination from the first
 * stored import recipe and wires the two menu entries to StartCopy and Cancel. StartCopy checks
 * the input, stores the destination as the only recipe, awaits FileCopyManager.CopyAsync, reports
 * the count and hands the copied files to the current project. SkipExisting and AddToProject have
 * no fields of their own: they read and write the shared configuration event group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InSight.EventGroups;
using InSight.FileManagement;
using InSight.Project;
using InSight.UiStatusBar;
using Microsoft.Win32;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.Window;

namespace InSight.UiMain.UiCopyView
{
    /// <summary>
    /// The copy page for a card or folder (Path). Its copy recipe is the destination folder, kept
    /// in ImportRecipes, together with the AutoCheckForFilesAlreadyCopied and
    /// AddCopiedFilesToProject settings: the image files (*.IIQ) in and below Path are copied into
    /// the destination, keeping the folder layout, files already there with the same size are
    /// skipped when so set, and the copied files are added to the project when so set. The page
    /// closes (CloseEvent) once a copy has ended, or on Cancel.
    /// </summary>
    public class CopyViewModel : MainWindowContents
    {
        /// <summary>
        /// Search pattern handed to FileCopyManager.CopyAsync for the files to copy.
        /// </summary>
        private const string ImagePattern = "*.iiq";

        private readonly ProjectManager _projectManager;
        private readonly UiConfigurationEventGroup _uiConfigurationEventGroup;
        private readonly FileCopyManager _fileCopyManager;
        /// <summary>
        /// Starts empty, and Directory.Exists on an empty string is false, so StartCopy refuses
        /// until a source is set.
        /// </summary>
        private string _path = string.Empty;
        private string _destination;
        private string _copyStatus = string.Empty;

        public CopyViewModel(string title, ProjectManager projectManager, UiConfigurationEventGroup uiConfigurationEventGroup,
            Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys, FileCopyManager fileCopyManager)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
            _projectManager = projectManager;
            _uiConfigurationEventGroup = uiConfigurationEventGroup;
            _fileCopyManager = fileCopyManager;
            var recipes = uiConfigurationEventGroup.ImportRecipes.Data;
            // Only the first recipe is used; an empty list leaves the destination blank, which
            // StartCopy rejects.
            _destination = recipes.Count > 0 ? recipes[0] : string.Empty;

            Menu = new Menu(title, this);
            Menu.AddActionMenu("Start Copying", StartCopy);
            Menu.AddActionMenu("Cancel", Cancel);
        }

        public event Action CloseEvent;

        public string Path
        {
            get => _path;
            set
            {
                Set(ref _path, value);
                // A new source clears the last message, such as the count from copying the
                // previous folder.
                CopyStatus = string.Empty;
            }
        }

        public string Destination
        {
            get => _destination;
            set => Set(ref _destination, value);
        }

        /// <summary>
        /// Writes go straight into the event group's data, so the choice is kept once this page is
        /// gone.
        /// </summary>
        public bool SkipExisting
        {
            get => _uiConfigurationEventGroup.AutoCheckForFilesAlreadyCopied.Data;
            set => _uiConfigurationEventGroup.AutoCheckForFilesAlreadyCopied.Data = value;
        }

        public bool AddToProject
        {
            get => _uiConfigurationEventGroup.AddCopiedFilesToProject.Data;
            set => _uiConfigurationEventGroup.AddCopiedFilesToProject.Data = value;
        }

        public string CopyStatus
        {
            get => _copyStatus;
            private set => Set(ref _copyStatus, value);
        }

        public void BrowseDestination()
        {
            var dialog = new OpenFolderDialog { Title = "Copy images to" };
            // InitialDirectory is set only for an existing folder; otherwise the dialog opens at
            // its own default.
            if (Directory.Exists(Destination))
            {
                dialog.InitialDirectory = Destination;
            }
            // ShowDialog returns a nullable bool; only true (OK) changes the destination, and
            // cancelling keeps the old one.
            if (dialog.ShowDialog() == true)
            {
                Destination = dialog.FolderName;
            }
        }

        public async void StartCopy()
        {
            // Both values are read once, so edits made while the copy is awaited do not change
            // this copy.
            var source = Path;
            var destination = Destination;
            // The destination need not exist at this point; only a blank one is refused. This
            // early return does not raise CloseEvent, so the page stays open with the message.
            if (!Directory.Exists(source) || string.IsNullOrWhiteSpace(destination))
            {
                CopyStatus = "Choose a source folder and a destination folder";
                return;
            }

            // Replaces the whole recipe list, so the next copy page starts with this destination
            // as recipes[0].
            _uiConfigurationEventGroup.ImportRecipes.Data = new List<string> { destination };
            CopyStatus = $"Copying images from {source} to {destination}";
            var copied = await _fileCopyManager.CopyAsync(source, destination, ImagePattern, SkipExisting);
            CopyStatus = $"{copied.Count} images copied to {destination}";
            StatusBar.Status(CopyStatus, 10);
            // Nothing is handed to the project when the copy returned no files, for example when
            // the source has no matching images.
            if (AddToProject && copied.Count > 0)
            {
                await _projectManager.CurrentProject.TryAddImages(copied, true);
            }
            // Raised only after the project add has finished, so the page stays open until then.
            CloseEvent?.Invoke();
        }

        /// <summary>
        /// Only raises CloseEvent; nothing here reaches FileCopyManager.
        /// </summary>
        public void Cancel()
        {
            CloseEvent?.Invoke();
        }
    }
}
