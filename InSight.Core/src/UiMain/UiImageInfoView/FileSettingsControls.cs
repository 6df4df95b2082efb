using System;
using System.IO;
using InSight.EventGroups;
using InSight.Process;
using InSight.UiStatusBar;
using Microsoft.Win32;

namespace InSight.UiMain.UiImageInfoView
{
    /// <summary>
    /// The output file settings of the selected process recipe.
    /// </summary>
    public class FileSettingsControls
    {
        private readonly UiConfigurationEventGroup _uiConfigurationEventGroup;
        private readonly Action<ProcessRecipe> _updateRecipe;

        public FileSettingsControls(UiConfigurationEventGroup uiConfigurationEventGroup, Action<ProcessRecipe> updateRecipe)
        {
            _uiConfigurationEventGroup = uiConfigurationEventGroup;
            _updateRecipe = updateRecipe;
        }

        /// <summary>
        /// Lets the user choose the recipe's destination folder; the recipe then writes its outputs
        /// there instead of next to the source files.
        /// </summary>
        public void OnBrowseTokens()
        {
            var recipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            if (recipe == null)
            {
                StatusBar.Status("No process recipe selected", 10);
                return;
            }
            var dialog = new OpenFolderDialog { Title = $"Destination of {recipe.Name}" };
            if (Directory.Exists(recipe.DestinationRootDirectory))
            {
                dialog.InitialDirectory = recipe.DestinationRootDirectory;
            }
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            recipe.DestinationRootDirectory = dialog.FolderName;
            recipe.PlaceOutputFilesWithSourceFiles = false;
            _updateRecipe(recipe);
            _uiConfigurationEventGroup.ProcessRecipeListChanged.Signal();
        }
    }
}
