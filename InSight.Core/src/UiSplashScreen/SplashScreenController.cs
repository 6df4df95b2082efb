/*
 * Builds and shows the splash window on a new STA background thread that runs its own dispatcher
 * loop. The constructor blocks until that thread has either shown the window or given up. The
 * progress setters and CloseSplashScreen all go through Update, which queues the change on the
 * splash thread without waiting. Update does nothing when the window could not be created. Closing
 * the window shuts its dispatcher down, which ends the thread.
 */
using System;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using P1Infrastructure.Logging;
using P1WindowsFoundation.UiProgressBar;

namespace InSight.UiSplashScreen
{
    /// <summary>
    /// Shows the splash window with the bitmap, name, version and start-up progress. The window
    /// runs on a thread of its own, so it keeps painting while the UI thread is busy starting up.
    /// </summary>
    public class SplashScreenController : IProgress
    {
        private SplashScreenView _view;
        private int _progress;

        /// <param name="splashBitmap">frozen, so the splash thread may use it</param>
        public SplashScreenController(int major, int minor, int build, string releaseType, string copyright, string name, BitmapImage splashBitmap)
        {
            // The constructor waits on this event. It is set in the finally block, so a failed
            // window creation also releases the wait.
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    var view = new SplashScreenView();
                    view.SplashImage.Source = splashBitmap;
                    view.NameText.Text = name;
                    view.VersionText.Text = $"Version {major}.{minor}.{build} {releaseType}".TrimEnd();
                    view.CopyrightText.Text = copyright;
                    // InvokeShutdown stops the Dispatcher.Run loop below once the window closes,
                    // letting the thread end.
                    view.Closed += (_, _) => Dispatcher.CurrentDispatcher.InvokeShutdown();
                    view.Show();
                    // Assigned only after Show succeeds, and before shown is set, so Update calls
                    // made after the constructor returns find the view.
                    _view = view;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Splash screen not shown: " + ex.Message);
                    // Returning here skips Dispatcher.Run, so the thread ends and _view stays
                    // null, which makes every Update a no-op.
                    return;
                }
                finally
                {
                    shown.Set();
                }
                Dispatcher.Run();
            });
            // WPF windows can only be created on an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive if the splash is never
            // closed.
            thread.IsBackground = true;
            thread.Start();
            shown.Wait();
        }

        public string ProgressText
        {
            set => Update(view => view.ProgressText.Text = value);
        }

        public int MaxProgress
        {
            set => Update(view => view.ProgressBar.Maximum = value);
        }

        public int Progress
        {
            set
            {
                _progress = value;
                Update(view => view.ProgressBar.Value = value);
            }
        }

        public int IncrementProgress
        {
            set
            {
                // The running total is kept on the caller's side. The local copy is captured so
                // the queued action shows this total and not a later one; for example, Progress 10
                // followed by IncrementProgress 5 shows 15.
                var progress = _progress += value;
                Update(view => view.ProgressBar.Value = progress);
            }
        }

        public void CloseSplashScreen()
        {
            Update(view => view.Close());
        }

        private void Update(Action<SplashScreenView> action)
        {
            // InvokeAsync returns at once, and the splash dispatcher runs the queued actions in
            // the order they were queued.
            _view?.Dispatcher.InvokeAsync(() => action(_view));
        }
    }
}
