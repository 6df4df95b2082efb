using System;
using System.Windows.Input;

namespace P1WindowsFoundation.Utils
{
    /// <summary>
    /// Shows the wait cursor over the whole application until disposed.
    /// </summary>
    public class BusyCursor : IDisposable
    {
        private readonly Cursor _previousCursor;

        public BusyCursor()
        {
            _previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }
    }
}
