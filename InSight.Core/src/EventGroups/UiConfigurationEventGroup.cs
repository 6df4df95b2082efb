/*
 * Holds the persisted UI settings as DataEvent properties and the current process recipe list,
 * whose handling depends on three edition flags fixed at construction. SetProcessRecipes swaps in
 * a new list under _lock and then signals ProcessRecipeListChanged. GetSelectedProcessRecipe reads
 * the list under the same lock and picks by SelectedProcessRecipe only when selection is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InSight.Process;
using P1Infrastructure.DataEvents;

namespace InSight.EventGroups
{
    /// <summary>
    /// The UI settings of a program, each an observable value that DataEventStorage persists, plus
    /// the process recipes that ProcessRecipeManager loads.
    /// </summary>
    public class UiConfigurationEventGroup
    {
        /// <summary>
        /// Ordered so that every accelerated choice is at or below P1_Accelerated.
        /// </summary>
        public enum ImageSdkProcessType
        {
            /// <summary>
            /// Auto is 0, the default of ProcessType.
            /// </summary>
            Auto,
            CUDA,
            CPU,
            /// <summary>
            /// The aliases add no values: Cuda and P1_Accelerated equal CUDA (1), and Cpu and Intel
            /// equal CPU (2), so code comparing values treats each alias exactly as its target.
            /// </summary>
            Cuda = CUDA,
            P1_Accelerated = CUDA,
            Cpu = CPU,
            Intel = CPU
        }

        /// <summary>
        /// Guards every read and replacement of _processRecipes.
        /// </summary>
        private readonly object _lock = new object();
        private readonly bool _enableSelectRecipes;
        private readonly bool _enablePlacingOutputfilesNextToSourceFiles;
        private readonly bool _enableProcessing;
        /// <summary>
        /// SetProcessRecipes replaces it whole and this class never edits it in place; it holds the
        /// caller's list object rather than a copy.
        /// </summary>
        private List<ProcessRecipe> _processRecipes = new List<ProcessRecipe>();

        /// <summary>
        /// The three flags are fixed for the object's life; GetSelectedProcessRecipe and
        /// SetProcessRecipes show what each one changes.
        /// </summary>
        public UiConfigurationEventGroup(bool enableSelectRecipes, bool enablePlacingOutputfilesNextToSourceFiles, bool enableProcessing)
        {
            _enableSelectRecipes = enableSelectRecipes;
            _enablePlacingOutputfilesNextToSourceFiles = enablePlacingOutputfilesNextToSourceFiles;
            _enableProcessing = enableProcessing;
        }

        public DataEvent<bool> ResourceMonitorVisibility { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> ShowShortCuts { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> AutoProcessOnDrop { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> UseDistributedProcessing { get; } = new DataEvent<bool>(false);
        public DataEvent<List<string>> ImportRecipes { get; } = new DataEvent<List<string>>(new List<string>());
        public DataEvent<int> ThumbnailWidth { get; } = new DataEvent<int>(200);
        public DataEvent<bool> ShowProgressAnimation { get; } = new DataEvent<bool>(true);
        public DataEvent<int> EstimatedProcessingTimeMs { get; } = new DataEvent<int>(5000);
        public DataEvent<bool> ShowImageInformation { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> ShowPixelColor { get; } = new DataEvent<bool>(false);
        /// <summary>
        /// Starts at Auto; the enum shows which names share a value.
        /// </summary>
        public DataEvent<ImageSdkProcessType> ProcessType { get; } = new DataEvent<ImageSdkProcessType>(ImageSdkProcessType.Auto);
        public DataEvent<bool> AutomaticallyCreatePreviews { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> SaveCreatedPreviewsAsJpegs { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> ImageInfoShowThumbnails { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsImageInfoExpanded { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsCameraInfoExpanded { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsImagePreviewExpanded { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsImageHistogramExpanded { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsAdjustmentPreviewExpanded { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsAdjustmentHistogramExpanded { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsAdjustmentsExpanded { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsProfileSettingsExpanded { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> IsFileSettingsExpanded { get; } = new DataEvent<bool>(true);
        /// <summary>
        /// Consulted only when recipe selection is enabled. An id that matches no recipe, such as
        /// the initial Guid.Empty unless some recipe has that id, selects the first recipe.
        /// </summary>
        public DataEvent<Guid> SelectedProcessRecipe { get; } = new DataEvent<Guid>(Guid.Empty);
        public DataEvent<bool> InfoBarShowProcessRecipe { get; } = new DataEvent<bool>(true);
        public DataEvent<Guid> DefaultOutputFileRecipe { get; } = new DataEvent<Guid>(Guid.Empty);
        public DataEvent<Guid> SelectedImportRecipe { get; } = new DataEvent<Guid>(Guid.Empty);
        public DataEvent<bool> AutoCheckForFilesAlreadyCopied { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> AddCopiedFilesToProject { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> InfoBarShowCopyRecipe { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> InfoBarShowCards { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> InfoBarShowCamera { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> InfoBarShowThumbnailSize { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> InfoBarShowDestinationDirectory { get; } = new DataEvent<bool>(true);
        public DataEvent<bool> InfoBarShowAutoScroll { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> AutoScroll { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> ShowAdvancedAdjustments { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> ShowAllFilmCurves { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> NormalizeHistogram { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> IsDebugMode { get; } = new DataEvent<bool>(false);
        public DataEvent<bool> IsCudaUsed { get; } = new DataEvent<bool>(false);

        /// <summary>
        /// Signalled whenever the recipe list is replaced; its value is not used.
        /// </summary>
        public DataEvent<bool> ProcessRecipeListChanged { get; } = new DataEvent<bool>(false);

        /// <summary>
        /// The recipe with the id in SelectedProcessRecipe, or the first (default) recipe when
        /// recipes can't be selected in this edition or the id is unknown; null when there is no
        /// recipe or processing is off.
        /// </summary>
        public ProcessRecipe GetSelectedProcessRecipe()
        {
            // With processing off, no recipe is returned even when the list has some.
            if (!_enableProcessing)
            {
                return null;
            }
            lock (_lock)
            {
                // Example: with selection disabled, or with recipes A and B and a selected id C,
                // selected is null and the first recipe A is returned; an empty list gives null.
                var selected = _enableSelectRecipes ? _processRecipes.FirstOrDefault(r => r.Id == SelectedProcessRecipe.Data) : null;
                return selected ?? _processRecipes.FirstOrDefault();
            }
        }

        /// <summary>
        /// Replaces the recipe list. Where the edition can't place outputs next to the sources,
        /// recipes that would are changed to use their destination folder.
        /// </summary>
        internal void SetProcessRecipes(List<ProcessRecipe> recipes)
        {
            if (!_enablePlacingOutputfilesNextToSourceFiles)
            {
                // Only recipes that have a destination folder are changed; one with an empty or
                // null DestinationRootDirectory keeps its PlaceOutputFilesWithSourceFiles flag.
                // These changes land on the caller's recipe objects before the list is published.
                foreach (var recipe in recipes.Where(r => !string.IsNullOrEmpty(r.DestinationRootDirectory)))
                {
                    recipe.PlaceOutputFilesWithSourceFiles = false;
                }
            }
            lock (_lock)
            {
                // Any GetSelectedProcessRecipe call after this point sees the new list.
                _processRecipes = recipes;
            }
            // Signalled after the lock is released, so listeners run without holding _lock and
            // already see the new list.
            ProcessRecipeListChanged.Signal();
        }
    }
}
