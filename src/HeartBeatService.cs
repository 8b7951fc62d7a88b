using System;
using System.Linq;
using System.Threading;
using Fdt;
using TORBEVEX.Exceptions;


namespace TORBEVEX.CipCommunication
{
    /// <summary>
    /// Periodically send a heartbeat message to keep the CIP connection alive to the connected device.
    /// If the heartbeat fails (for example if the device suddenly turns off or is removed)
    /// trigger the callback specified by the caller of Start method of this class.
    /// The heartbeat runs on a worker thread.
    /// </summary>
    internal class HeartBeatService
    {
        /// <summary>
        /// Assigned by Initialize, which does not check for null. A null object fails only later,
        /// inside the heartbeat thread, where the error is logged.
        /// </summary>
        private CipDtmObject _cipDtmObject;
        private Thread _heartBeatServiceThread;

        /// <summary>
        /// ManualResetEvent to handle the stop request.
        /// </summary>
        private readonly ManualResetEvent _stopHeartBeatEvent = new ManualResetEvent(false);


        /// <summary>
        /// Is HeartBeatService instance initialized?
        /// </summary>
        internal bool IsInitialized
        {
            get;
            private set;
        }

        /// <summary>
        /// Is HeartBeatService running?
        /// </summary>
        internal bool IsHeartBeatServiceRunning
        {
            get;
            private set;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        internal HeartBeatService()
        {
            this.IsInitialized = false;
            this.IsHeartBeatServiceRunning = false;
        }

        /// <summary>
        /// Initialize the HeartBeatService instance.
        /// </summary>
        /// <param name="dtmObject">
        /// The DTMObject is necessary to send heartbeat messages to the connected device.
        /// </param>
        internal void Initialize(CipDtmObject dtmObject)
        {
            _cipDtmObject = dtmObject;

            this.IsInitialized = true;
        }

        /// <summary>
        /// Start the HeartBeatServise thread.
        /// </summary>
        /// <param name="heartBeatServiceErrorCallback">
        /// Specify a callback method which is called when the heartbeat fails.
        /// </param>
        /// <returns>The result whether succeeded or not.</returns>
        /// <exception cref="FxmException">
        /// Raised when this HeartBeatService instance is not initialized yet.
        /// </exception>
        internal bool Start(Action heartBeatServiceErrorCallback)
        {
            this.CheckIfInitialized();

            bool isSucceeded = false;
            try
            {
                // To avoid duplicate service thread instances, stop the current
                // service thread first.
                if (_heartBeatServiceThread != null)
                {
                    // Stop returns without clearing the field when the flag says the loop is not
                    // running. The old thread reference is then simply replaced.
                    this.Stop();
                }
                // The event must be reset before the new thread starts. A stop event left over
                // from the last run would otherwise end the loop before its first heartbeat.
                _stopHeartBeatEvent.Reset();
                // Set before the thread starts, so a Stop called right after Start stops it.
                this.IsHeartBeatServiceRunning = true;
                _heartBeatServiceThread = new Thread(() => ProcessHeartBeat(heartBeatServiceErrorCallback));
                _heartBeatServiceThread.Start();
                isSucceeded = true;
            }
            catch (FxmException fxmException)
            {
                FxmExceptionHandler.LogException(fxmException);
            }
            catch (Exception exception)
            {
                FxmExceptionHandler.LogSystemException(exception);
            }
            return isSucceeded;
        }

        /// <summary>
        /// Stop the heartbeat sending thread.
        /// </summary>
        /// <returns>The result whether succeeded or not.</returns>
        /// <exception cref="FxmException">
        /// Raised when this HeartBeatService instance is not initialized yet.
        /// </exception>
        internal bool Stop()
        {
            this.CheckIfInitialized();

            // To avoid unnecessary thread access, check if the heartbeat service thread
            // is currently running or not.
            if (!this.IsHeartBeatServiceRunning)
            {
                return true;
            }

            bool isSucceeded = false;
            try
            {
                // The event ends the loop at its next check. Interrupt breaks the Sleep, and a
                // blocked HeartBeat call can be broken too. Join then waits for the thread to
                // exit.
                _stopHeartBeatEvent.Set();
                _heartBeatServiceThread.Interrupt();
                // This must not be called from the heartbeat thread itself, for example from the
                // error callback, or Join would wait on its own thread.
                _heartBeatServiceThread.Join();
                isSucceeded = true;
            }
            catch (FxmException fxmException)
            {
                FxmExceptionHandler.LogException(fxmException);
            }
            catch (Exception exception)
            {
                FxmExceptionHandler.LogSystemException(exception);
            }
            finally
            {
                _heartBeatServiceThread = null;
            }
            return isSucceeded;
        }


        #region Private Method

        /// <summary>
        /// Check whether this HeartBeatService instance is initialized or not,
        /// and if not, raise an FxmException.
        /// </summary>
        private void CheckIfInitialized()
        {
            if (!this.IsInitialized)
            {
                throw new FxmException("HeartBeatService instance has NOT been initialized yet!");
            }
        }

        /// <summary>
        /// Threaded method to process the heart beat service.
        /// </summary>
        private void ProcessHeartBeat(Action heartBeatServiceErrorCallback)
        {
            try
            {
                // Calculate the timespan to sleep in milliseconds.
                int timespanInMilliseconds = (int)_cipDtmObject.HeartBeatPollingFrequency * 1000;

                // The first heartbeat is sent at once. The stop request is checked only between
                // heartbeats, not during the sleep.
                while (!this.NeedToStopHeartBeat())
                {
                    bool isSucceeded = _cipDtmObject.HeartBeat();
                    if (!isSucceeded)
                    {
                        if (heartBeatServiceErrorCallback == null)
                        {
                            break;
                        }
                        else
                        {
                            // The callback runs on the heartbeat thread, and the loop ends after a
                            // single failure. Start has to be called again to resume.
                            heartBeatServiceErrorCallback();
                            break;
                        }
                    }
                    Thread.Sleep(timespanInMilliseconds);
                }
            }
            catch (ThreadInterruptedException)
            {
                // It occurs when this thread is blocking
                // and its executing method (this in this case) is interrupted.
                // This happens each time when the connection is disconnected normally
                // becasue the Thread.Interrupt() is called.
            }
            catch (Exception exception)
            {
                FxmExceptionHandler.LogSystemException(exception);
            }
            finally
            {
                // Cleared on every exit path, including failure, interrupt and error, so Stop does
                // not join a thread that has finished.
                this.IsHeartBeatServiceRunning = false;
            }
        }

        /// <summary>
        /// Get the execution status of the ManualResetEvent to see
        /// if there is a stop request. 
        /// </summary>
        /// <returns>True if a stop has been requested.</returns>
        private bool NeedToStopHeartBeat()
        {
            // A zero timeout only tests the event and never blocks.
            return _stopHeartBeatEvent.WaitOne(0);
        }

        #endregion
    }
}
