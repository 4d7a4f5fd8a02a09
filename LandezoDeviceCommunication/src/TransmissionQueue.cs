/*
 * Runs queued work items one at a time on a dedicated background thread and gives each caller a
 * wait handle that is set once its item has been handled. QueueForWork enqueues and signals the
 * thread, which drains every pending item, raising DoWork for each and WorkException when a
 * handler throws. The work and trigger queues are changed only under the lock on _workQueue and
 * grow and shrink together, so each dequeued item is paired with its own handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Landezo.DeviceCommunication
{
  public class TransmissionQueueEventArgs<T> : EventArgs
  {
    private readonly T _work;

    public T Work { get { return _work; } }

    public TransmissionQueueEventArgs(T work)
    {
      _work = work;
    }
  }

  public class TransmissionQueueExceptionEventArgs : EventArgs
  {
    private readonly Exception _exception;

    public Exception Exception { get { return _exception; } }

    public TransmissionQueueExceptionEventArgs(Exception e)
    {
      _exception = e;
    }
  }

  public sealed class TransmissionQueue<T>
  {
    public delegate void DoWorkDlgt(object sender, TransmissionQueueEventArgs<T> args);
    public event DoWorkDlgt DoWork;

    public delegate void WorkExceptionDlgt(object sender, TransmissionQueueExceptionEventArgs args);
    public event WorkExceptionDlgt WorkException;

    /// <summary>
    /// Auto-reset, so one Set wakes the thread once; because the thread empties the queue on each
    /// wake, several enqueues between wakes are still all processed.
    /// </summary>
    private readonly EventWaitHandle _waitProcess =
        new EventWaitHandle(false, EventResetMode.AutoReset);
    /// <summary>
    /// Polled only at the top of the loop, so the thread ends after finishing the drain it is in.
    /// </summary>
    private readonly AutoResetEvent _stop = new AutoResetEvent(false);
    private readonly Thread _processThread;
    private readonly Queue<T> _workQueue;
    /// <summary>
    /// One handle per queued item, in the same order as _workQueue.
    /// </summary>
    private readonly Queue<EventWaitHandle> _triggerQueue; 

    /// <summary>
    /// Queue processes works sequentially in a dedicated thread
    /// </summary>
    public TransmissionQueue(string queueId)
    {
      _workQueue = new Queue<T>();
      _triggerQueue = new Queue<EventWaitHandle>();

      // A background thread does not keep the process alive; it starts at once and waits on
      // _waitProcess.
      var processThread = new Thread(ProcessQueueWork)
      {
        IsBackground = true,
        Name = "ProcessingQueue-" + queueId + "(" + GetHashCode() + ")"
      };
      _processThread = processThread;
      _processThread.Start();
    }

    /// <summary>
    /// A Queued Work´s Event gets fired after processing of the arg T.
    /// </summary>
    /// <param name="work">Used in DoWork-Event</param>
    /// <returns>An EventWaitHandle to ensure the processing of the Work.</returns>
    public EventWaitHandle QueueForWork(T work)
    {
      // A new handle per item lets each caller wait only for its own item; the warning is traced
      // whenever more than one item is pending after this one is added.
      var event2Fire = new EventWaitHandle(false, EventResetMode.AutoReset);
      lock (_workQueue){
        _workQueue.Enqueue(work);
        _triggerQueue.Enqueue(event2Fire);
        if (_workQueue.Count>1)
          Trace.WriteLine("WARNING Queue current size: "+_workQueue.Count);
      }
      _waitProcess.Set();
      return event2Fire;
    }

    public void Clear()
    {
      lock (_workQueue)
      {
        foreach (var trigger in _triggerQueue) trigger.Set(); // release callers waiting on dropped items
        // Dropped items never reach DoWork, so anything their handler would fill stays unset.
        _workQueue.Clear();
        _triggerQueue.Clear();
      }
      _waitProcess.Set();
      _waitProcess.Reset();
    }

    /// <summary>
    /// Stops thread processing the queue!
    /// </summary>
    public void Stop()
    {
      // _stop is set before the thread is woken, so it sees the request once the current drain
      // ends.
      _stop.Set();
      _waitProcess.Set();
    }

    private void ProcessQueueWork()
    {
      // WaitOne with a zero timeout only polls and does not block.
      while (!_stop.WaitOne(0, true))
      {
        _waitProcess.WaitOne();
        bool hasWork;
        do
        {
          var newWork = default(T);
          EventWaitHandle newTrigger = null;
          hasWork = false;
          lock (_workQueue)
          {
            // Work and trigger are dequeued together under the lock to stay paired; the handler
            // runs outside the lock, so callers can enqueue meanwhile.
            if (_workQueue.Count > 0) { newWork = _workQueue.Dequeue(); newTrigger = _triggerQueue.Dequeue(); hasWork = true;}
          }
          if (hasWork)
          {
            try
            {
              OnDoWork(new TransmissionQueueEventArgs<T>(newWork));
              newTrigger.Set();
            }
            catch (Exception e)
            {
              OnWorkException(new TransmissionQueueEventArgs<T>(newWork), new TransmissionQueueExceptionEventArgs(e));
              // The trigger is set on the exception path as well as on success, so the waiting
              // caller is released after a failed item.
              newTrigger.Set();
            }
          }
        } while (hasWork);
      }
    }

    private void OnDoWork(TransmissionQueueEventArgs<T> workEventArgs)
    {
      var work = DoWork;
      if (work != null)
      {
        work(this, workEventArgs);
      }
    }

    private void OnWorkException(TransmissionQueueEventArgs<T> workEventArgs,TransmissionQueueExceptionEventArgs workExceptionArgs)
    {
      // For KbusParms work the exception is also stored on the item's Exception property before
      // WorkException is raised.
      if (workEventArgs.Work is KbusParms)
      {
        var kbusParms = workEventArgs.Work as KbusParms;
        if (kbusParms != null) kbusParms.Exception = workExceptionArgs.Exception;
      }
      var work = WorkException;
      if (work != null)
      {
        work(this, workExceptionArgs);
      }
    }
  }
}
