// Stand-in for Caliburn.Micro's WPF platform part: the x:Name conventions that join a view to its
// model. A named button calls the model's method of that name; a named text, check, list or image
// element binds to the model's property of that name; a named ContentControl shows the view of it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public static class ConventionManager
    {
        /// <summary>
        /// Sets the update trigger of each binding a convention makes; the programs replace it.
        /// </summary>
        public static Action<DependencyProperty, DependencyObject, Binding, PropertyInfo> ApplyUpdateSourceTrigger =
            (bindableProperty, element, binding, info) =>
            {
                if (element is TextBox)
                {
                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                }
            };

        private static readonly DataTemplate DefaultItemTemplate = CreateDefaultItemTemplate();

        /// <summary>
        /// Makes the model the view's DataContext, applies the conventions to the named elements of
        /// the view (inside a window the WindowManager made, of the view it hosts) and attaches the
        /// view to the model.
        /// </summary>
        internal static void Bind(object model, UIElement view)
        {
            if (view is FrameworkElement frameworkElement)
            {
                frameworkElement.DataContext = model;
            }

            if (View.GetFirstNonGeneratedView(view) is DependencyObject root)
            {
                foreach (var element in GetNamedElements(root))
                {
                    ApplyConvention(model, element);
                }
            }

            (model as IViewAware)?.AttachView(view);
        }

        /// <summary>
        /// Named elements below the root; a nested UserControl is a view of its own and is not
        /// searched.
        /// </summary>
        private static IEnumerable<FrameworkElement> GetNamedElements(DependencyObject root)
        {
            var pending = new Stack<DependencyObject>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                foreach (var child in LogicalTreeHelper.GetChildren(pending.Pop()).OfType<DependencyObject>())
                {
                    if (child is FrameworkElement element && !string.IsNullOrEmpty(element.Name))
                    {
                        yield return element;
                    }
                    if (child is not UserControl)
                    {
                        pending.Push(child);
                    }
                }
            }
        }

        private static void ApplyConvention(object model, FrameworkElement element)
        {
            var modelType = model.GetType();
            if (element is ButtonBase button)
            {
                var method = modelType.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == element.Name);
                if (method != null)
                {
                    button.Click += (_, e) => InvokeAction(model, method, new ActionExecutionContext { Source = button, EventArgs = e });
                    return;
                }
            }

            var property = modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == element.Name);
            if (property == null)
            {
                return;
            }

            switch (element)
            {
                case ToggleButton:
                    SetBinding(element, ToggleButton.IsCheckedProperty, property, true);
                    break;
                case ButtonBase:
                    break;
                case TextBox:
                    SetBinding(element, TextBox.TextProperty, property, true);
                    break;
                case TextBlock:
                    SetBinding(element, TextBlock.TextProperty, property, false);
                    break;
                case Image when typeof(ImageSource).IsAssignableFrom(property.PropertyType):
                    SetBinding(element, Image.SourceProperty, property, false);
                    break;
                case ItemsControl items when typeof(IEnumerable).IsAssignableFrom(property.PropertyType) && property.PropertyType != typeof(string):
                    if (SetBinding(element, ItemsControl.ItemsSourceProperty, property, false) &&
                        items.ItemTemplate == null && items.ItemTemplateSelector == null && string.IsNullOrEmpty(items.DisplayMemberPath))
                    {
                        items.ItemTemplate = DefaultItemTemplate;
                    }
                    break;
                case ContentControl when element is not UserControl:
                    SetBinding(element, View.ModelProperty, property, false);
                    break;
            }
        }

        /// <summary>
        /// Binds the element's property to the model property of the same name, unless the view
        /// already binds it. Returns whether a binding was made.
        /// </summary>
        private static bool SetBinding(FrameworkElement element, DependencyProperty target, PropertyInfo property, bool twoWay)
        {
            if (BindingOperations.IsDataBound(element, target))
            {
                return false;
            }

            var binding = new Binding(property.Name)
            {
                Mode = twoWay && property.CanWrite && property.SetMethod?.IsPublic == true ? BindingMode.TwoWay : BindingMode.OneWay
            };
            ApplyUpdateSourceTrigger(target, element, binding, property);
            element.SetBinding(target, binding);
            return true;
        }

        /// <summary>
        /// Calls the method, giving an ActionExecutionContext parameter the context, a parameter with
        /// a default its default, one of the event's type the event arguments.
        /// </summary>
        private static void InvokeAction(object model, MethodInfo method, ActionExecutionContext context)
        {
            var arguments = method.GetParameters().Select(parameter =>
                parameter.ParameterType == typeof(ActionExecutionContext) ? context :
                parameter.HasDefaultValue ? parameter.DefaultValue :
                parameter.ParameterType.IsInstanceOfType(context.EventArgs) ? context.EventArgs :
                null).ToArray();
            try
            {
                method.Invoke(model, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>
        /// Each item is shown through View.Model, so it gets its own located view.
        /// </summary>
        private static DataTemplate CreateDefaultItemTemplate()
        {
            var content = new FrameworkElementFactory(typeof(ContentControl));
            content.SetBinding(View.ModelProperty, new Binding());
            content.SetValue(Control.IsTabStopProperty, false);
            var template = new DataTemplate { VisualTree = content };
            template.Seal();
            return template;
        }
    }
}
