namespace P1WindowsFoundation.UiProgressBar
{
    /// <summary>
    /// The handle of one running job's progress bar.
    /// </summary>
    public interface IProgressBar
    {
        void SetMax(int max);

        void SetProgress(int progress);

        void Close();
    }
}
