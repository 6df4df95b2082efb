using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using InSight.EventGroups;
using P1Infrastructure.Logging;

namespace InSight.Process
{
    /// <summary>
    /// Loads the process recipes (JSON *.txt files, ordered by file name, the first being the
    /// default) from the recipe folder into the UI configuration.
    /// </summary>
    public class ProcessRecipeManager
    {
        public ProcessRecipeManager(string recipeFolder, UiConfigurationEventGroup uiConfigurationEventGroup, bool enableSelectRecipes)
        {
            var recipes = Load(recipeFolder);
            // Without recipe selection the default recipe is the only choice, so the stored
            // selection is reset to it as well.
            if (recipes.Count > 0 && (!enableSelectRecipes || recipes.All(r => r.Id != uiConfigurationEventGroup.SelectedProcessRecipe.Data)))
            {
                uiConfigurationEventGroup.SelectedProcessRecipe.Data = recipes[0].Id;
            }
            uiConfigurationEventGroup.SetProcessRecipes(recipes);
            Logger.LogInformation("{0} process recipe(s) loaded from {1}", recipes.Count, recipeFolder);
        }

        private static List<ProcessRecipe> Load(string recipeFolder)
        {
            var recipes = new List<ProcessRecipe>();
            if (!Directory.Exists(recipeFolder))
            {
                Logger.LogWarning("Recipe folder {0} not found", recipeFolder);
                return recipes;
            }
            foreach (var file in Directory.GetFiles(recipeFolder, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var recipe = JsonSerializer.Deserialize<ProcessRecipe>(File.ReadAllText(file));
                    if (recipe == null || recipes.Any(r => r.Id == recipe.Id))
                    {
                        Logger.LogWarning("Recipe {0} is empty or repeats the id of another recipe", file);
                        continue;
                    }
                    recipes.Add(recipe);
                }
                catch (Exception ex) when (ex is JsonException || ex is IOException)
                {
                    Logger.LogWarning("Recipe {0} could not be read: {1}", file, ex.Message);
                }
            }
            return recipes;
        }
    }
}
