using System;
using System.Threading;

namespace ControllerBase
{
  /// <summary>
  ///   A Mutex object specifically designed for the XF master controller. It guarantees a serial flow of commands between instruments.
  /// </summary>
  public sealed class CommunicationsMutex
  {
    #region fields

    /// <summary>
    /// lockCount counts nested Lock calls by lockingThreadID. Both fields are only changed under
    /// syncRoot.
    /// </summary>
    private int lockCount, lockingThreadID;
    private EventWaitHandle communicationsMutexHandle;
    private static volatile CommunicationsMutex instance;
    private static object syncRoot = new Object();

    #endregion //fields

    #region properties

    /// <summary>
    ///   Returns true if the Mutex is locked.
    /// </summary>
    public bool IsLocked
    {
      get
      {
        return lockCount != 0;
      }
    }

    /// <summary>
    ///   Returns the ManagedThreadId of the locking thread.
    /// </summary>
    public int LockingThread
    {
      get
      {
        return lockingThreadID;
      }
    }

    #endregion //properties

    #region constructors

    private CommunicationsMutex()
    {
      // Created signaled, so the first waiter passes straight through.
      communicationsMutexHandle = new EventWaitHandle(true, EventResetMode.ManualReset);
    }

    #endregion //constructors

    #region properties

    /// <summary>
    ///   The CommunicationsMutex static instance.
    /// </summary>
    public static CommunicationsMutex Instance
    {
      get
      {
        // Double-checked locking; volatile on instance makes the published object visible to other
        // threads.
        if (instance == null)
        {
          lock (syncRoot)
          {
            if (instance == null)
              instance = new CommunicationsMutex();
          }
        }
        return instance;
      }
    }

    #endregion properties

    #region methods

    /// <summary>
    ///   Increments the lock count if it is already in-process.
    ///   If the mutex is not locked it will lock it.
    /// </summary>
    /// <param name="WaitIfBusy">
    ///   True (default): The lock call is blocking and will wait for the mutex to be available, false: The lock call is non-blocking and will return immediately if the mutex is not available.
    /// </param>
    /// <returns>
    ///   True if the mutex is locked.
    /// </returns>
    public bool Lock(bool WaitIfBusy = true)
    {
      bool returnValue = false;
      bool doneLocking = false;
      bool notInProcess = false;
      // Waking does not guarantee ownership. After WaitOne, the loop re-checks the count under the
      // lock, because another thread may take the mutex first.
      while (doneLocking == false)
      {
        lock (syncRoot)
        {
          if (lockCount == 0)
          {
            notInProcess = true;
            lockingThreadID = Thread.CurrentThread.ManagedThreadId;
            lockCount++;
          }
          else
            if (lockingThreadID == Thread.CurrentThread.ManagedThreadId)
            {
              lockCount++;
              returnValue=true;
              doneLocking = true;
            }
        }
        if (notInProcess)
        {
          // Reset happens outside syncRoot, after ownership is recorded. Threads that see a
          // nonzero count will wait on it.
          communicationsMutexHandle.Reset();
          returnValue = true;
          doneLocking = true;
        }

        if (doneLocking == false)
        {
          if (WaitIfBusy)
            communicationsMutexHandle.WaitOne();
          else
          {
            doneLocking = true;
            returnValue=false;
          }
        }
      }
      return returnValue;
    }

    /// <summary>
    ///   Decrements the lock count and unlocks the mutex when lock count to 0.
    ///   
    ///   If that thread is not the current locking thread the mutex will not be unlocked.
    ///   
    /// </summary>
    /// <returns>
    ///   Returns true when the mutex is unlocked
    /// </returns>
    public bool Unlock()
    {
      bool returnValue = false;
      lock (syncRoot)
      {
        // A call from a thread other than the owner does nothing and returns false. This keeps
        // another thread from releasing a held lock.
        if (lockingThreadID == Thread.CurrentThread.ManagedThreadId)
        {
          lockCount--;
          if (lockCount == 0)
            returnValue = true;
        }
      }

      // The event is set only when the outermost Unlock brings the count to zero, which wakes all
      // waiters to compete again.
      if (returnValue)
      {
        communicationsMutexHandle.Set();
      }
      return returnValue;
    }
    #endregion //methods
  }
}
