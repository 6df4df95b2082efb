namespace P1WindowsFoundation.UiProgressBar
{
    /// <summary>
    /// Where start-up reports its progress (the splash screen).
    /// </summary>
    public interface IProgress
    {
        string ProgressText { set; }

        int MaxProgress { set; }

        int Progress { set; }

        /// <summary>
        /// Moves the progress on by the given number of steps.
        /// </summary>
        int IncrementProgress { set; }
    }
}
