// Stand-in for Caliburn.Micro's WPF platform part: View.Model shows the located view of a model
// in a ContentControl; the other attached properties mark windows the WindowManager made.
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class View
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        internal static readonly DependencyProperty IsGeneratedProperty =
            DependencyProperty.RegisterAttached("IsGenerated", typeof(bool), typeof(View), new PropertyMetadata(false));

        internal static readonly DependencyProperty IsDialogProperty =
            DependencyProperty.RegisterAttached("IsDialog", typeof(bool), typeof(View), new PropertyMetadata(false));

        public static object GetModel(DependencyObject element)
        {
            return element.GetValue(ModelProperty);
        }

        public static void SetModel(DependencyObject element, object value)
        {
            element.SetValue(ModelProperty, value);
        }

        internal static bool GetIsDialog(DependencyObject element)
        {
            return (bool)element.GetValue(IsDialogProperty);
        }

        /// <summary>
        /// The view itself, or for a window the WindowManager made around a view, that view.
        /// </summary>
        internal static object GetFirstNonGeneratedView(object view)
        {
            if (view is ContentControl host && (bool)host.GetValue(IsGeneratedProperty))
            {
                return host.Content;
            }
            return view;
        }

        private static void OnModelChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is not ContentControl host)
            {
                return;
            }

            var model = e.NewValue;
            // Plain values (text, numbers) have no view and are shown as they are.
            if (model == null || model is string || model.GetType().IsValueType)
            {
                host.Content = model;
                return;
            }

            var view = ViewLocator.LocateForModel(model, host);
            var isNew = !(view is FrameworkElement located && ReferenceEquals(located.DataContext, model));
            if (isNew && view is FrameworkElement fresh)
            {
                fresh.DataContext = model;
            }
            host.Content = view;
            if (isNew)
            {
                ConventionManager.Bind(model, view);
            }
        }
    }
}
