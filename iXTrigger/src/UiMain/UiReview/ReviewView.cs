/*
 * Code-behind for the review screen. It hands the interval-seconds text box events to the view
 * model as Caliburn.Micro action contexts, and turns clicks on cameras and thumbnails into calls
 * on the clicked item's data object. It also places the centre metadata caption between the left
 * and right items after each layout change, moving the layout work to the dispatcher.
 */
using System.Windows;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Caliburn.Micro;

namespace iXTrigger.UiMain.UiReview;

public partial class ReviewView : UserControl
{
    public ReviewView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is unset or of another type, so the handlers below do nothing.
    /// </summary>
    private ReviewViewModel Model => DataContext as ReviewViewModel;

    /// <summary>
    /// Carries only the sender element and the event args, which is all the view model methods
    /// receive.
    /// </summary>
    private static ActionExecutionContext Context(object sender, EventArgs e)
    {
        return new ActionExecutionContext { Source = sender as FrameworkElement, EventArgs = e };
    }

    private void OnIntervalSecondsKeyDown(object sender, KeyEventArgs e)
    {
        Model?.IntervalSecondsCommit(Context(sender, e));
    }

    private void OnIntervalSecondsPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        Model?.IntervalSecondsValidateInput(Context(sender, e));
    }

    private void OnIntervalSecondsTextChanged(object sender, TextChangedEventArgs e)
    {
        Model?.IntervalSecondsHighlightErrors(Context(sender, e));
    }

    private void OnCameraMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on elements whose DataContext is not a ReviewCamera are ignored.
        if ((sender as FrameworkElement)?.DataContext is not ReviewCamera camera)
        {
            return;
        }

        // The first press of a double click arrives with ClickCount 1, so OnClick runs before
        // OnDoubleClick; third and later presses go to OnClick.
        if (e.ClickCount == 2)
        {
            camera.OnDoubleClick();
        }
        else
        {
            camera.OnClick();
        }
    }

    private void OnThumbnailMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ((sender as FrameworkElement)?.DataContext as SmallThumbnail)?.OnClick();
    }

    private void OnImageMetadataLayoutChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // The sender may be the grid itself; otherwise the visual tree is walked upward to find
        // it.
        var metadataGrid = sender as Grid ?? FindMetadataGrid(element);
        if (metadataGrid == null)
        {
            return;
        }

        // Runs at Loaded priority so that the ActualWidth values it reads come after layout.
        Dispatcher.BeginInvoke(() => UpdateImageMetadataLayout(metadataGrid), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateImageMetadataLayout(Grid metadataGrid)
    {
        if (metadataGrid == null)
        {
            return;
        }

        // All three named items must be found in the grid's name scope, or nothing changes.
        if (metadataGrid.FindName("ImageMetadataLeft") is not FrameworkElement leftItem ||
            metadataGrid.FindName("ImageMetadataRight") is not FrameworkElement rightItem ||
            metadataGrid.FindName("ImageMetadataCenter") is not FrameworkElement centerItem)
        {
            return;
        }

        var gridWidth = metadataGrid.ActualWidth;
        var leftWidth = leftItem.ActualWidth;
        var rightWidth = rightItem.ActualWidth;
        var centerWidth = centerItem.ActualWidth;

        // Example: grid 400, left 100, right 50, centre 120 gives centred 140, min 108, max 222,
        // so the margin becomes 140; with left 200, min is 208 and 140 is clamped up to 208.
        var centeredLeft = (gridWidth - centerWidth) * 0.5;
        var minLeft = leftWidth + 8;
        var maxLeft = gridWidth - rightWidth - centerWidth - 8;

        var availableCenterWidth = maxLeft - minLeft;
        // When the side items leave no room, the caption is hidden rather than overlapping them.
        // Hidden, unlike Collapsed, keeps its width measured, so the next pass sees the real width.
        if (availableCenterWidth < 0)
        {
            centerItem.Visibility = Visibility.Hidden;
            return;
        }

        centerItem.Visibility = Visibility.Visible;

        var targetLeft = centeredLeft;
        if (targetLeft < minLeft)
        {
            targetLeft = minLeft;
        }
        else if (targetLeft > maxLeft)
        {
            targetLeft = maxLeft;
        }

        // Only the left margin changes; the other sides are kept.
        centerItem.Margin = new Thickness(targetLeft, centerItem.Margin.Top, centerItem.Margin.Right, centerItem.Margin.Bottom);
    }

    private static Grid? FindMetadataGrid(DependencyObject element)
    {
        var current = element;
        while (current != null)
        {
            // The name must match exactly, compared by ordinal.
            if (current is Grid grid && string.Equals(grid.Name, "ImageMetadataGrid", System.StringComparison.Ordinal))
            {
                return grid;
            }
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
