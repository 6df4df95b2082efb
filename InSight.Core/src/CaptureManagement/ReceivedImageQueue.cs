using System;
using System.Collections.Concurrent;
using System.Threading;
using InSight.Project;
using P1Infrastructure.Logging;

namespace InSight.CaptureManagement
{
    /// <summary>
    /// Adds received image files to the current project, one after the other on a thread of its
    /// own, which starts with the queue and ends with Stop.
    /// </summary>
    public class ReceivedImageQueue
    {
        private readonly BlockingCollection<string> _queue = new BlockingCollection<string>();
        private readonly ProjectManager _projectManager;

        public ReceivedImageQueue(ProjectManager projectManager)
        {
            _projectManager = projectManager;
            new Thread(Run) { IsBackground = true, Name = "Received image queue" }.Start();
        }

        public void Add(string fullPath)
        {
            try
            {
                _queue.Add(fullPath);
            }
            catch (InvalidOperationException)
            {
                Logger.LogDebug("Queue stopped, {0} not added to the project", fullPath);
            }
        }

        public void Stop()
        {
            _queue.CompleteAdding();
        }

        private void Run()
        {
            foreach (var fullPath in _queue.GetConsumingEnumerable())
            {
                if (!_projectManager.CurrentProject.TryAddImage(fullPath))
                {
                    Logger.LogDebug("{0} not added to the project", fullPath);
                }
            }
        }
    }
}
