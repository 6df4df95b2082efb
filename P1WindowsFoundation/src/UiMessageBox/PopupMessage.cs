/*
 * Queues popups and shows them as dialogs through a MessageBoxService once the service is set and,
 * unless a popup opts out, the app is ready. Init, the AppIsReady setter and each Add all call
 * ShowWaiting. ShowWaiting takes the popups that may show now out of _waiting under the lock, then
 * shows them outside it. Each answer picks a callback and then completes the popup's task; a
 * failure is logged and faults the task. The lock guards the queue, the id set, the service and
 * the ready flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using P1Infrastructure.Logging;

namespace P1WindowsFoundation.UiMessageBox
{
    /// <summary>
    /// The program's popups. A popup asked for before Init, or before AppIsReady unless it ignores
    /// that, is kept and shown once both hold; its task ends when it has been answered. An id of -1
    /// is not tracked; another popup with an id already shown or waiting is dropped.
    /// </summary>
    public static class PopupMessage
    {
        private static readonly object _lock = new object();
        private static readonly List<Popup> _waiting = new List<Popup>();
        /// <summary>
        /// Ids of popups that are waiting or on screen; an id leaves only after its popup has been
        /// handled, so a repeat with the same id is refused until then.
        /// </summary>
        private static readonly HashSet<int> _activeIds = new HashSet<int>();
        private static MessageBoxService _service;
        private static bool _appIsReady;

        public static void Init(MessageBoxService service)
        {
            lock (_lock)
            {
                _service = service;
            }
            ShowWaiting();
        }

        public static bool AppIsReady
        {
            get
            {
                lock (_lock)
                {
                    return _appIsReady;
                }
            }
            set
            {
                lock (_lock)
                {
                    _appIsReady = value;
                }
                ShowWaiting();
            }
        }

        public static Task Show(int id, string title, string message)
        {
            return Add(new Popup(id, title, message, null, MessageBoxButton.OK));
        }

        /// <summary>
        /// onCancel runs when the box is closed without an answer; with ignoreAppIsReady the popup
        /// shows as soon as Init has been called.
        /// </summary>
        public static Task ShowYesNo(int id, string title, string message, Action onYes, Action onNo, Action onCancel = null,
            bool ignoreAppIsReady = false)
        {
            return Add(new Popup(id, title, message, null, MessageBoxButton.YesNo)
            {
                OnYes = onYes,
                OnNo = onNo,
                OnCancel = onCancel,
                IgnoreAppIsReady = ignoreAppIsReady
            });
        }

        public static Task ShowOkWithContent(int id, string title, object content, Action onOk)
        {
            return Add(new Popup(id, title, null, content, MessageBoxButton.OK) { OnOk = onOk });
        }

        public static Task ShowYesNoWithContent(int id, string title, object content, Action onYes)
        {
            return Add(new Popup(id, title, null, content, MessageBoxButton.YesNo) { OnYes = onYes });
        }

        private static Task Add(Popup popup)
        {
            lock (_lock)
            {
                // HashSet.Add returns false for an id already present. If Show(5, ...) is called
                // twice while the first box is open, the second call gets an already-finished task
                // and no box.
                if (popup.Id != -1 && !_activeIds.Add(popup.Id))
                {
                    return Task.CompletedTask;
                }
                _waiting.Add(popup);
            }
            ShowWaiting();
            return popup.Completion.Task;
        }

        private static void ShowWaiting()
        {
            MessageBoxService service;
            List<Popup> ready;
            lock (_lock)
            {
                service = _service;
                if (service == null)
                {
                    return;
                }
                // Popups that can show now: all of them once the app is ready, otherwise only
                // those with IgnoreAppIsReady.
                ready = _waiting.Where(p => _appIsReady || p.IgnoreAppIsReady).ToList();
                // Taking them out while still under the lock keeps a concurrent call from showing
                // the same popup twice.
                _waiting.RemoveAll(ready.Contains);
            }

            foreach (var popup in ready)
            {
                // Not awaited, so several ready popups are started in turn without waiting for
                // each answer; callers see each result through that popup's Completion.
                _ = ShowAsync(service, popup);
            }
        }

        private static async Task ShowAsync(MessageBoxService service, Popup popup)
        {
            try
            {
                var result = await service.ShowAsync(popup.Title, popup.Message, popup.Buttons, popup.Content);
                // Any result other than OK, Yes or No, such as None from a box closed without an
                // answer, runs OnCancel.
                var answer = result switch
                {
                    MessageBoxResult.OK => popup.OnOk,
                    MessageBoxResult.Yes => popup.OnYes,
                    MessageBoxResult.No => popup.OnNo,
                    _ => popup.OnCancel
                };
                answer?.Invoke();
                popup.Completion.SetResult();
            }
            catch (Exception ex)
            {
                Logger.LogError("Popup '" + popup.Title + "' failed", ex);
                popup.Completion.SetException(ex);
            }
            finally
            {
                lock (_lock)
                {
                    // Runs on success and failure alike, so the id can be used again; for id -1
                    // nothing was added and nothing is removed.
                    _activeIds.Remove(popup.Id);
                }
            }
        }

        private sealed class Popup
        {
            public Popup(int id, string title, string message, object content, MessageBoxButton buttons)
            {
                Id = id;
                Title = title;
                Message = message;
                Content = content;
                Buttons = buttons;
            }

            public int Id { get; }
            public string Title { get; }
            public string Message { get; }
            public object Content { get; }
            public MessageBoxButton Buttons { get; }
            public Action OnOk { get; init; }
            public Action OnYes { get; init; }
            public Action OnNo { get; init; }
            public Action OnCancel { get; init; }
            public bool IgnoreAppIsReady { get; init; }
            public TaskCompletionSource Completion { get; } = new TaskCompletionSource();
        }
    }
}
