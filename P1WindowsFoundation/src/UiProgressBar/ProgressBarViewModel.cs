/*
 * Holds one job's progress for binding. SetMax and SetProgress set properties that notify the view
 * through Set. Cancel runs the job's cancel action if there is one. Close only raises CloseEvent,
 * so whoever holds the list of bars can drop this one.
 */
using System;
using Caliburn.Micro;

namespace P1WindowsFoundation.UiProgressBar
{
    /// <summary>
    /// One progress row: title, progress of maximum, and a cancel button when the job can be
    /// cancelled.
    /// </summary>
    public class ProgressBarViewModel : PropertyChangedBase, IProgressBar
    {
        private readonly Action _cancelAction;
        private int _progress;
        /// <summary>
        /// Default maximum used until SetMax is called.
        /// </summary>
        private int _maximum = 100;

        public ProgressBarViewModel(string title, Action cancelAction)
        {
            Title = title;
            _cancelAction = cancelAction;
        }

        public event Action<ProgressBarViewModel> CloseEvent;

        public string Title { get; }

        public int Progress
        {
            get => _progress;
            private set => Set(ref _progress, value);
        }

        public int Maximum
        {
            get => _maximum;
            private set => Set(ref _maximum, value);
        }

        public bool IsCancelable => _cancelAction != null;

        public void SetMax(int max)
        {
            Maximum = max;
        }

        public void SetProgress(int progress)
        {
            Progress = progress;
        }

        public void Cancel()
        {
            _cancelAction?.Invoke();
        }

        public void Close()
        {
            CloseEvent?.Invoke(this);
        }
    }
}
