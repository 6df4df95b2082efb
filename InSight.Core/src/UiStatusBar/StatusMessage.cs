/*
 * Holds one status entry: the id, start time and text are fixed, while StatusBar.Completed sets
 * IsComplete and DurationMs when a running task ends. DurationMs stays 0 until then.
 */
namespace InSight.UiStatusBar
{
    /// <summary>
    /// One status-bar message; StartMs is on the StatusBar's clock.
    /// </summary>
    public class StatusMessage
    {
        public StatusMessage(int id, long startMs, string message, bool isComplete, long durationMs = 0)
        {
            Id = id;
            StartMs = startMs;
            Message = message;
            IsComplete = isComplete;
            DurationMs = durationMs;
        }

        public int Id { get; }
        public long StartMs { get; }
        public string Message { get; }
        public bool IsComplete { get; set; }
        public long DurationMs { get; set; }
    }
}
