using System;

namespace P1Infrastructure.Utils
{
    /// <summary>
    /// The global shutdown hook: Terminate raises OnBeginTerminate so that parts can stop their
    /// threads and devices before the windows close.
    /// </summary>
    public static class Termination
    {
        public static event Action OnBeginTerminate;

        public static void Terminate()
        {
            OnBeginTerminate?.Invoke();
        }
    }
}
