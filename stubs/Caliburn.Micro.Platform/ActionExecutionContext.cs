// Stand-in for Caliburn.Micro's WPF platform part: what a convention-bound action receives.
using System.Windows;

namespace Caliburn.Micro
{
    public class ActionExecutionContext
    {
        /// <summary>
        /// The element that raised the event.
        /// </summary>
        public FrameworkElement Source { get; set; }

        /// <summary>
        /// The arguments of the event that triggered the action.
        /// </summary>
        public object EventArgs { get; set; }
    }
}
