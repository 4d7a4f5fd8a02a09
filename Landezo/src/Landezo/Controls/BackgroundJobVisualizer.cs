/*
 * Shows a busy overlay while a BackgroundWorker runs a job supplied by the caller, then passes the
 * outcome to callbacks the caller assigned. The caller sets the public delegate fields and then
 * calls Run, which attaches them to the worker and starts it. Progress reports also replace the
 * overlay text with their UserState. When the job ends, the completion handler hides the overlay,
 * detaches and empties the delegates, and then calls ExceptionThrown or Completed.
 */
using System.ComponentModel;
using Xceed.Wpf.Toolkit;

namespace Landezo.Controls
{
    internal class BackgroundJobVisualizer : BusyIndicator
    {
        public BackgroundJobVisualizer()
        {
        }


        /// <summary>
        /// This one worker is shared by every Run, and a BackgroundWorker runs only one job at a
        /// time.
        /// </summary>
        private readonly BackgroundWorker _backgroundWorker = new BackgroundWorker {
            WorkerReportsProgress = true,
            WorkerSupportsCancellation = true
        };


        public void Run() => Run(null);
        public void Run(object argument)
        {
            // Returns before attaching anything, so a Run during an active job neither starts a
            // job nor attaches its handlers.
            if (_backgroundWorker.IsBusy) return;

            _backgroundWorker.ProgressChanged += (o, ea) => { BusyContent = ea.UserState; };
            _backgroundWorker.DoWork += Worker;
            _backgroundWorker.RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
            _backgroundWorker.ProgressChanged += ProgressChanged;

            // When called from the UI thread, the completion event is posted back to that thread,
            // so it cannot clear IsBusy before the next line sets it.
            _backgroundWorker.RunWorkerAsync(argument);
            IsBusy = true;
        }


        private void BackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsBusy = false;

            // These copies are taken before ClearEventHandlers empties the fields, so this job's
            // callbacks still run.
            var completed = Completed;
            var exceptionThrown = ExceptionThrown;

            // This runs before the callbacks, so the caller must assign the handlers again before
            // every Run.
            ClearEventHandlers();

            // e.Error holds any exception thrown by the Worker delegate, and exactly one of the
            // two callbacks runs for each finished job.
            if (e.Error != null)
            {
                exceptionThrown?.Invoke(this, e);
            }
            else
            {
                completed?.Invoke(this, e);
            }
        }


        /// <summary>
        /// These are plain delegate fields: callers combine handlers into them with +=, and
        /// ClearEventHandlers empties each field after every job.
        /// </summary>
        public DoWorkEventHandler Worker;
        public RunWorkerCompletedEventHandler ExceptionThrown;
        public RunWorkerCompletedEventHandler Completed;
        public ProgressChangedEventHandler ProgressChanged;


        private void ClearEventHandlers()
        {
            // One by one: handlers added by a Run ignored while busy are in Worker too, and removing
            // the whole list at once would then leave this job's worker attached for every later job.
            if (Worker != null)
                foreach (var d in Worker.GetInvocationList())
                    _backgroundWorker.DoWork -= (DoWorkEventHandler)d;
            _backgroundWorker.RunWorkerCompleted -= Completed;
            _backgroundWorker.RunWorkerCompleted -= BackgroundWorkerRunWorkerCompleted;
            _backgroundWorker.ProgressChanged -= ProgressChanged;

            // Emptying the fields after detaching means the next Run attaches only the handlers
            // assigned for that run.
            if (Worker != null)
                foreach (var d in Worker.GetInvocationList())
                    Worker -= (DoWorkEventHandler)d;

            if (Completed != null)
                foreach (var d in Completed.GetInvocationList())
                    Completed -= (RunWorkerCompletedEventHandler)d;

            if (ProgressChanged != null)
                foreach (var d in ProgressChanged.GetInvocationList())
                    ProgressChanged -= (ProgressChangedEventHandler)d;

            if (ExceptionThrown != null)
                foreach (var d in ExceptionThrown.GetInvocationList())
                    ExceptionThrown -= (RunWorkerCompletedEventHandler)d;
        }
    }
}
