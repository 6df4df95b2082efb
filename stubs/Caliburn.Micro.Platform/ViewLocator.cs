// Stand-in for Caliburn.Micro's WPF platform part: finds and creates the view of a view model.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        /// <summary>
        /// Gives the view type for a model type. The default swaps "ViewModel" for "View" in the full
        /// name and looks in the model's assembly, then in AssemblySource.Instance; the programs set
        /// their own.
        /// </summary>
        public static Func<Type, DependencyObject, object, Type> LocateTypeForModelType = (modelType, displayLocation, context) =>
        {
            var viewTypeName = modelType.FullName?.Replace("ViewModel", "View");
            if (string.IsNullOrEmpty(viewTypeName))
            {
                return null;
            }
            return new[] { modelType.Assembly }.Concat(AssemblySource.Instance)
                .Select(assembly => assembly.GetType(viewTypeName))
                .FirstOrDefault(type => type != null);
        };

        /// <summary>
        /// The model's earlier view while it is not shown anywhere (windows are never shown twice),
        /// else a new instance of the located view, else a text saying no view was found.
        /// </summary>
        internal static UIElement LocateForModel(object model, DependencyObject displayLocation)
        {
            if (model is IViewAware viewAware && viewAware.GetView() is UIElement cached && cached is not Window &&
                VisualTreeHelper.GetParent(cached) == null && LogicalTreeHelper.GetParent(cached) == null)
            {
                return cached;
            }

            var viewType = LocateTypeForModelType(model.GetType(), displayLocation, null);
            if (viewType == null)
            {
                return new TextBlock { Text = "Cannot find view for " + model.GetType() };
            }
            return (UIElement)Activator.CreateInstance(viewType);
        }
    }
}
