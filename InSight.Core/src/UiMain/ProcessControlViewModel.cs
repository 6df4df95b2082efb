/*
 * Holds the info bar's processing state and turns button presses or F5 into StartEvent and
 * StartAllEvent for the subscribers. Both starts are ignored while the control is hidden or a run
 * is in progress. The owner must therefore keep IsVisible and IsProcessing current.
 */
using System;
using System.Windows.Input;
using Caliburn.Micro;
using P1WindowsFoundation.KeyboardManager;

namespace InSight.UiMain
{
    /// <summary>
    /// The process buttons of the info bar. F5 processes the selected images and Shift+F5 all
    /// images; the key acts when released, so a held key starts one run only.
    /// </summary>
    public class ProcessControlViewModel : PropertyChangedBase, IKeyboardHandler
    {
        private bool _isVisible;
        private bool _isAutoProcessingEnabled;
        private bool _isProcessing;
        private string _estimatedTimeText = string.Empty;
        /// <summary>
        /// Set only by a first F5 press seen here. A release whose press went unseen starts
        /// nothing.
        /// </summary>
        private bool _startKeyDown;

        public event Action StartEvent;
        public event Action StartAllEvent;

        public bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        public bool IsAutoProcessingEnabled
        {
            get => _isAutoProcessingEnabled;
            set => Set(ref _isAutoProcessingEnabled, value);
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set => Set(ref _isProcessing, value);
        }

        public string EstimatedTimeText
        {
            get => _estimatedTimeText;
            set => Set(ref _estimatedTimeText, value);
        }

        public void Start()
        {
            if (IsVisible && !IsProcessing)
            {
                StartEvent?.Invoke();
            }
        }

        public void StartAll()
        {
            if (IsVisible && !IsProcessing)
            {
                StartAllEvent?.Invoke();
            }
        }

        public void OnKeyDown(KeyEventArgs args)
        {
            // Auto-repeat presses are skipped, so holding F5 leaves the flag as the first press
            // set it.
            if (args.Key == Key.F5 && !args.IsRepeat)
            {
                _startKeyDown = true;
                args.Handled = true;
            }
        }

        public void OnKeyUp(KeyEventArgs args)
        {
            // Only an F5 release that follows a press seen here goes on.
            if (args.Key != Key.F5 || !_startKeyDown)
            {
                return;
            }

            _startKeyDown = false;
            args.Handled = true;
            // Shift is read at release, not at press. Example: press F5, then press Shift before
            // letting go of F5, and all images are processed.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                StartAll();
            }
            else
            {
                Start();
            }
        }
    }
}
