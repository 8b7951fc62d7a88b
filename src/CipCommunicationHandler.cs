using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Fdt;
using Fdt.Communication;
using Fdt.Communication.Cip;
using Fdt.Cip;
using Fdt.Dtm.Cip;
using Fdt.Dtm.Network.Cip;
using Fdt.Dtm.Cip.EtherNetIP;
using Schneider.CIPLibrary.Communication;
using Schneider.CIPLibrary.Communication.Cip;
using Schneider.CIPLibrary.Communication.Cip.CipModeling;
using Schneider.CIPLibrary.Communication.Cip.CipOnlineParameter;
using Schneider.CIPLibrary.Communication.Cip.EipBusMapping;
using MmSoftware.DtmManager.Parameter;
using TORBEVEX.Interop.Interfaces;
using TORBEVEX.Exceptions;
using TORBEVEX.UtilityLib;


namespace TORBEVEX.CipCommunication
{
    /// <summary>
    /// Wraps an ICipAccessSynchron so that connect, disconnect and parameter transactions run on
    /// worker threads. Every call into the wrapped instance is serialized by
    /// _cipAccessSynchronLock. Initialize must succeed before any other public member is used.
    /// </summary>
    public class CipCommunicationHandler
    {
        /// <summary>
        /// Default communication timeout in ms.
        /// </summary>
        private const UInt32 DefaultCommunicationTimeout = 6000;
        /// <summary>
        /// The limit of the lowest value of communication timeout in ms.
        /// Note that if it is too low, the communication may be broken.
        /// </summary>
        private const UInt32 LowestCommunicationTimeout = 3000;
        /// <summary>
        /// The limit of the highest value of communication timeout in ms.
        /// Note that if it is too high, the UI/FDT may stuck due to a communication failure.
        /// </summary>
        private const UInt32 HighestCommunicationTimeout = 60000;

        /// <summary>
        /// Guards every access to _cipAccessSynchron, so connect, disconnect, DataExchange,
        /// IsConnected and Abort never overlap. Abort takes this lock too, so it waits for the
        /// transaction that is in progress.
        /// </summary>
        private readonly object _cipAccessSynchronLock = new object();
        /// <summary>
        /// Once set, it stays set until the next SendConnectRequest resets it. Until then, every
        /// transaction and the disconnect are skipped.
        /// </summary>
        private readonly ManualResetEvent _abortEvent = new ManualResetEvent(false);
        private ICipAccessSynchron _cipAccessSynchron;
        private ILogger _logger;


        /// <summary>
        /// Is CipCommunicationHandler instance initialized?
        /// </summary>
        public bool IsInitialized
        {
            get;
            private set;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        public CipCommunicationHandler()
        {
            this.IsInitialized = false;
        }


        /// <summary>
        /// Initialize the CipCommunicationHandler instance.
        /// </summary>
        /// <param name="cipAccessSynchron">
        /// The ICipAccessSynchron instance to send explicit messages over CIP.
        /// </param>
        /// <param name="logger">A logger instance to log messages.</param>
        /// <param name="dtmSettingsReader">
        /// Settings reader to get reading/writing timeout definitions.
        /// </param>
        public void Initialize(ICipAccessSynchron cipAccessSynchron, ILogger logger, DtmSettingsReader dtmSettingsReader)
        {
            // The settings reader is not null-checked here. A null reader ends up in the catch
            // blocks of SetCommunicationTimeouts and falls back to the defaults.
            if (cipAccessSynchron == null)
            {
                throw new FxmException("The specified ICipAccessSynchron is null!");
            }
            if (logger == null)
            {
                throw new FxmException("The specified ILogger is null!");
            }
            _cipAccessSynchron = cipAccessSynchron;
            _logger = logger;

            // This runs after _cipAccessSynchron is assigned, because it calls SetTimeouts on that
            // instance. IsInitialized is set last, so a failure here leaves the handler
            // uninitialized.
            SetCommunicationTimeouts(dtmSettingsReader);
            IsInitialized = true;
        }

        /// <summary>
        /// To communicate with the connected device to read/write parameters through ICipAccessSynchron.
        /// </summary>
        /// <param name="parametersToRead">
        /// Collection of IDs of the parameters to read.
        /// </param>
        /// <param name="parametersToWrite">
        /// Collection of IDs of the parameters to write.
        /// </param>
        /// <param name="finishedCallback">
        /// Callback method which is called after completing communication.
        /// Whether the task succeeded or not, the callback is called.
        /// </param>
        /// <param name="callbackObject">
        /// The object which is passed to the callback method.
        /// </param>
        /// <returns>Thread instance. This method is asynchronous, so returns immediately.</returns>
        /// <exception cref="FxmException">
        /// Raised when the ICipAccessSynchron instance is not initialized.
        /// Or the communication is not connected.
        /// Or the arguments are wrong.
        /// </exception>
        public Thread ReadWriteParameters(
            CipOnlineParameterModel parameterModel,
            EipBusMappingModel busMappingModel,
            IEnumerable<string> parametersToRead,
            IEnumerable<string> parametersToWrite,
            ParameterAccessFinishedCallback finishedCallback,
            object callbackObject)
        {
            // Both checks run on the calling thread, so a handler that is not initialized or not
            // connected throws at once instead of reporting through the callback.
            this.CheckIfInitialized();
            this.CheckIfConnected();
            if (parameterModel == null || busMappingModel == null || parametersToRead == null || parametersToWrite == null)
            {
                throw new FxmException("Argument cannot be null!");
            }

            // Build the read/write requests to be given to the BusMappingJob.
            List<ParameterReadRequest> parameterReadRequests = (
                from paramId in parametersToRead
                select new ParameterReadRequest() { ParameterId = paramId }).ToList<ParameterReadRequest>();
            // An empty collection gives an empty request list. That is how ReadParameters and
            // WriteParameters turn off the other half.
            List<ParameterWriteRequest> parameterWriteRequests = (
                from paramId in parametersToWrite
                select new ParameterWriteRequest() { ParameterId = paramId }).ToList<ParameterWriteRequest>();

            // Create a new working copy.
            IWorkingCopy workingCopy = parameterModel.CreateWorkingCopy();
            // Create a new BusMappingJob.
            // Its parameter parameterModel is the specified parameterModel.
            // So the BusMappingJob can be executed on a new working copy.
            BusMappingJobBase busMappingJob = busMappingModel.CreateBusMappingJob(
                parameterReadRequests.AsReadOnly(),
                parameterWriteRequests.AsReadOnly(),
                workingCopy);

            // Create TransactionRequests which are to be sent to the connected device.
            FdtList<TransactionRequest> transactionRequests = busMappingJob.CreateTransactionRequests();

            // To use any method which uses worker threads,
            // run the methods on an asynchronous worker thread.
            // This approach ensures that the calling thread like the worker thread
            // of the Debug class of the FDTDiag is not captured by the worker thread
            // of this method and the synchronous methods on child threads.
            Thread thread = new Thread(() => this.ProcessTransactions(
                busMappingJob,  workingCopy, transactionRequests, finishedCallback, callbackObject));
            // The thread is not a background thread and nobody joins it here. The caller gets it
            // back and can join it or track it.
            thread.Start();

            // Return the thread instance so the caller can know
            // the reference of the thread processing this method.
            return thread;
        }

        /// <summary>
        /// To communicate with the connected device to read parameters through ICipAccessSynchron.
        /// </summary>
        /// <param name="parametersToRead">
        /// Collection of IDs of the parameters to read.
        /// </param>
        /// <param name="finishedCallback">
        /// Callback method which is called after completing communication.
        /// Whether the task succeeded or not, the callback is called.
        /// </param>
        /// <param name="callbackObject">
        /// The object which is passed to the callback method.
        /// </param>
        /// <returns>Thread instance. This method is asynchronous, so returns immediately.</returns>
        /// <exception cref="FxmException">
        /// Raised when the ICipAccessSynchron instance is not initialized.
        /// Or the communication is not connected.
        /// Or the arguments are wrong.
        /// </exception>
        public Thread ReadParameters(
            CipOnlineParameterModel parameterModel,
            EipBusMappingModel busMappingModel,
            IEnumerable<string> parametersToRead,
            ParameterAccessFinishedCallback finishedCallback,
            object callbackObject)
        {
            // These checks repeat the ones in ReadWriteParameters. They make the method fail
            // before the empty write list is allocated.
            this.CheckIfInitialized();
            this.CheckIfConnected();

            return this.ReadWriteParameters(
                parameterModel,
                busMappingModel,
                parametersToRead,
                new List<string>(),
                finishedCallback,
                callbackObject);
        }

        /// <summary>
        /// To communicate with the connected device to write parameters through ICipAccessSynchron.
        /// </summary>
        /// <param name="parametersToWrite">
        /// Collection of IDs of the parameters to write.
        /// </param>
        /// <param name="finishedCallback">
        /// Callback method which is called after completing communication.
        /// Whether the task succeeded or not, the callback is called.
        /// </param>
        /// <param name="callbackObject">
        /// The object which is passed to the callback method.
        /// </param>
        /// <returns>Thread instance. This method is asynchronous, so returns immediately.</returns>
        /// <exception cref="FxmException">
        /// Raised when the ICipAccessSynchron instance is not initialized.
        /// Or the communication is not connected.
        /// Or the arguments are wrong.
        /// </exception>
        public Thread WriteParameters(
            CipOnlineParameterModel parameterModel,
            EipBusMappingModel busMappingModel,
            IEnumerable<string> parametersToWrite,
            ParameterAccessFinishedCallback finishedCallback,
            object callbackObject)
        {
            this.CheckIfInitialized();
            this.CheckIfConnected();

            // An empty read list, so only writes are requested.
            return this.ReadWriteParameters(
                parameterModel,
                busMappingModel, 
                new List<string>(),
                parametersToWrite,
                finishedCallback,
                callbackObject);
        }

        /// <summary>
        /// Sends one request synchronously on the calling thread, under the shared lock. It returns
        /// null instead of sending anything when an abort has been requested since the last
        /// connect.
        /// </summary>
        public CipTransactionResponse SendExplicitMessage(CipTransactionRequest request)
        {
            this.CheckIfConnected();

            lock (_cipAccessSynchronLock)
            {
                CipTransactionResponse response = null;
                // The abort flag is tested after the lock is taken, so an Abort that arrives while
                // this call waits for the lock still stops the request.
                if (this.IsNotAborted())
                {
                    response = _cipAccessSynchron.DataExchange(request);
                }
                return response;
            }
        }

        /// <summary>
        /// Abort the current communication with the connected device.
        /// </summary>
        public void Abort()
        {
            // To avoid infinite waiting for a response from the connected device,
            // trigger the ManualResetEvent so that the background worker thread
            // can finish its process and return earlier.
            _abortEvent.Set();

            // To avoid deadlock, await any communication process to be done,
            // before calling the Abort method of the ICipAccessSynchron instance.
            lock (_cipAccessSynchronLock)
            {
                // This is reached only after any in-progress DataExchange has released the lock.
                // The abort event is already set at this point, so queued transactions skip
                // sending.
                _cipAccessSynchron.Abort();
            }
        }


        #region Internal Method

        /// <summary>
        /// Send connect request to the device.
        /// </summary>
        /// <returns>The result. True for succeeded.</returns>
        internal bool SendConnectRequest(EtherNetIPNodeAddress ipNodeAddress, EtherNetIPDeviceScanInfo scanInfo)
        {
            // The connected state is not checked here, because connecting is what this method
            // does.
            this.CheckIfInitialized();

            // This clears any earlier Abort. Without it, every transaction and disconnect after a
            // reconnect would be skipped.
            _abortEvent.Reset();
            // To use any method which uses worker threads,
            // run the methods on an asynchronous worker thread.
            // This approach ensures that the calling thread like the worker thread
            // of the Debug class of the FDTDiag is not captured by the worker thread
            // of this method and the synchronous methods on child threads.
            Thread thread = new Thread(() => this.ProcessConnectRequest(ipNodeAddress, scanInfo));
            // Connection errors are logged inside ProcessConnectRequest and never thrown. The
            // outcome is reported only through the IsConnected result below.
            thread.Start();

            // Wait for the thread to finish.
            // This method is synchronous, so it has to be finished before returning.
            thread.Join();

            lock(_cipAccessSynchronLock)
            {
                // The connection state is read again under the lock after the worker has finished.
                // This is the only success signal, and it returns false when the connect failed.
                return _cipAccessSynchron.IsConnected();
            }
        }

        /// <summary>
        /// Send disconnect request to the device.
        /// </summary>
        internal void SendDisconnectRequest()
        {
            this.CheckIfInitialized();
            // Throws when the handler is already disconnected, so a second disconnect is reported
            // as an error instead of being ignored.
            this.CheckIfConnected();

            // To use any method which uses worker threads,
            // run the methods on an asynchronous worker thread.
            // This approach ensures that the calling thread like the worker thread
            // of the Debug class of the FDTDiag is not captured by the worker thread
            // of this method and the synchronous methods on child threads.
            Thread thread = new Thread(() => this.ProcessDisconnectRequest());
            // If an abort is pending, the worker skips Disconnect, and this method still returns
            // normally.
            thread.Start();

            // Wait for the thread to finish.
            // This method is synchronous, so it has to be finished before returning.
            thread.Join();
        }

        #endregion


        #region Private Method

        /// <summary>
        /// Reads the three timeouts in milliseconds from the "CommunicationSettings" section and
        /// clamps each one to the range 3000 to 60000. If any one of them fails to parse, all three
        /// go back to 6000, even the ones that were read before the failure.
        /// </summary>
        private void SetCommunicationTimeouts(DtmSettingsReader dtmSettingsReader)
        {
            UInt32 connectTimeout, disconnectTimeout, transactionTimeout;
            // The out parameters must be assigned before the try block. Pre-filling them with the
            // defaults also gives a fallback value.
            this.ApplyDefaultTimeouts(out connectTimeout, out disconnectTimeout, out transactionTimeout);

            // Get the timeout of connecting from the configuration file.
            try
            {
                // UInt32.Parse throws on a negative, empty or non-numeric value and on values
                // above 4294967295. Each of these cases leads to the catch blocks.
                connectTimeout = UInt32.Parse(dtmSettingsReader.GetProperty("CommunicationSettings", "ConnectTimeout"));
                disconnectTimeout = UInt32.Parse(dtmSettingsReader.GetProperty("CommunicationSettings", "DisconnectTimeout"));
                transactionTimeout = UInt32.Parse(dtmSettingsReader.GetProperty("CommunicationSettings", "TransactionTimeout"));
            }
            catch (FxmException fxmException)
            {
                // The defaults are applied again so a partial read cannot mix configured and
                // default values.
                this.ApplyDefaultTimeouts(out connectTimeout, out disconnectTimeout, out transactionTimeout);
                FxmExceptionHandler.LogException(fxmException);
            }
            catch (Exception exception)
            {
                this.ApplyDefaultTimeouts(out connectTimeout, out disconnectTimeout, out transactionTimeout);
                FxmExceptionHandler.LogSystemException(exception);
            }

            // Despite too low/high setting of the timeout, correct the setting.
            this.EnsureTimeouts(ref connectTimeout, ref disconnectTimeout, ref transactionTimeout);

            // Apply the timeout settings.
            this._cipAccessSynchron.SetTimeouts(connectTimeout, disconnectTimeout, transactionTimeout);
        }

        private void ApplyDefaultTimeouts(
            out UInt32 connectTimeout, out UInt32 disconnectTimeout, out UInt32 transactionTimeout)
        {
            connectTimeout = DefaultCommunicationTimeout;
            disconnectTimeout = DefaultCommunicationTimeout;
            transactionTimeout = DefaultCommunicationTimeout;
        }

        /// <summary>
        /// Clamps each timeout on its own to the range 3000 to 60000 ms and logs a warning for
        /// every value it corrects. Values inside the range, including the exact limits, are left
        /// unchanged.
        /// </summary>
        private void EnsureTimeouts(
            ref UInt32 connectTimeout, ref UInt32 disconnectTimeout, ref UInt32 transactionTimeout)
        {
            // To ensure the validity of the communication timeout setting,
            // correct the timeout if it is lower than the lowest valid value.
            if (connectTimeout < LowestCommunicationTimeout)
            {
                string message = string.Format(
                    "The connect timeout ({0}) is lower than the valid lowest value ({1}). " +
                    "The timeout has been corrected to {1}.",
                    connectTimeout, LowestCommunicationTimeout);
                this._logger.LogMessage(LoggerLevel.WARNING, "CipCommunicationHandler", "CipCommunicationHandler.EnsureTimeouts()", message);
                connectTimeout = LowestCommunicationTimeout;
            }
            if (disconnectTimeout < LowestCommunicationTimeout)
            {

                string message = string.Format(
                    "The disconnect timeout ({0}) is lower than the valid lowest value ({1}). " +
                    "The timeout has been corrected to {1}.",
                    disconnectTimeout, LowestCommunicationTimeout);
                this._logger.LogMessage(LoggerLevel.WARNING, "CipCommunicationHandler", "CipCommunicationHandler.EnsureTimeouts()", message);
                disconnectTimeout = LowestCommunicationTimeout;
            }
            if (transactionTimeout < LowestCommunicationTimeout)
            {
                string message = string.Format(
                    "The transaction timeout ({0}) is lower than the valid lowest value ({1}). " +
                    "The timeout has been corrected to {1}.",
                    transactionTimeout, LowestCommunicationTimeout);
                this._logger.LogMessage(LoggerLevel.WARNING, "CipCommunicationHandler", "CipCommunicationHandler.EnsureTimeouts()", message);
                transactionTimeout = LowestCommunicationTimeout;
            }

            // To ensure the validity of the communication timeout setting,
            // correct the timeout if it is higher than the highest valid value.
            if (connectTimeout > HighestCommunicationTimeout)
            {
                string message = string.Format(
                    "The connect timeout ({0}) is higher than the valid highest value ({1}). " +
                    "The timeout has been corrected to {1}.",
                    connectTimeout, HighestCommunicationTimeout);
                this._logger.LogMessage(LoggerLevel.WARNING, "CipCommunicationHandler", "CipCommunicationHandler.EnsureTimeouts()", message);
                connectTimeout = HighestCommunicationTimeout;
            }
            if (disconnectTimeout > HighestCommunicationTimeout)
            {
                string message = string.Format(
                    "The disconnect timeout ({0}) is higher than the valid highest value ({1}). " +
                    "The timeout has been corrected to {1}.",
                    disconnectTimeout, HighestCommunicationTimeout);
                this._logger.LogMessage(LoggerLevel.WARNING, "CipCommunicationHandler", "CipCommunicationHandler.EnsureTimeouts()", message);
                disconnectTimeout = HighestCommunicationTimeout;
            }
            if (transactionTimeout > HighestCommunicationTimeout)
            {
                string message = string.Format(
                    "The transaction timeout ({0}) is higher than the valid highest value ({1}). " +
                    "The timeout has been corrected to {1}.",
                    transactionTimeout, HighestCommunicationTimeout);
                this._logger.LogMessage(LoggerLevel.WARNING, "CipCommunicationHandler", "CipCommunicationHandler.EnsureTimeouts()", message);
                transactionTimeout = HighestCommunicationTimeout;
            }
        }

        private void CheckIfInitialized()
        {
            if (!this.IsInitialized)
            {
                throw new FxmException("CipCommunicationHandler instance has NOT been initialized yet!");
            }
        }

        /// <summary>
        /// IsConnected is read under the shared lock. A caller waits here while a long transaction
        /// holds the lock.
        /// </summary>
        private void CheckIfConnected()
        {
            lock (_cipAccessSynchronLock)
            {
                if (!_cipAccessSynchron.IsConnected())
                {
                    throw new FxmException("The communication is not connected!");
                }
            }
        }

        /// <summary>
        /// Runs on the worker started by SendConnectRequest. Every exception is swallowed and
        /// logged, so the caller has to query IsConnected to learn the result.
        /// </summary>
        private void ProcessConnectRequest(EtherNetIPNodeAddress ipNodeAddress, EtherNetIPDeviceScanInfo scanInfo)
        {
            // Lock to sync with other methods using _cipAccessSynchron.
            lock (_cipAccessSynchronLock)
            {
                try
                {
                    // Create a new TargetAddress instance containing the EtherNetIPNodeAddress.
                    TargetAddress targetAddress = new TargetAddress(ipNodeAddress);
                    // Create a new CipDevice instance containing the TargetAddress instance.
                    CipDevice cipDevice = new CipDevice(scanInfo, targetAddress);
                    // Initiate the connection.
                    // If CipNetworkType.CIPBridged, needs to execute CipDtmObject.BridgeAndConnect().
                    // If CipNetworkType.CIPDirectConnection, call ICipTransportLayer.Connect().
                    // The target device is connected directly.
                    // Hence CipNetworkType.CIPDirectConnection is chosen.
                    _cipAccessSynchron.Connect(CipNetworkType.CIPDirectConnection, cipDevice);
                }
                catch (Exception exception)
                {
                    FxmExceptionHandler.LogSystemException(exception);
                }
            }
        }

        private void ProcessDisconnectRequest()
        {
            // Lock to sync with other methods using _cipAccessSynchron.
            lock (_cipAccessSynchronLock)
            {
                try
                {
                    // Skips the disconnect when an abort is pending. The connection then stays
                    // open until the next connect resets the flag.
                    if (this.IsNotAborted())
                    {
                        _cipAccessSynchron.Disconnect();
                    }
                }
                catch (Exception exception)
                {
                    FxmExceptionHandler.LogSystemException(exception);
                }
            }
        }

        /// <summary>
        /// Runs on the thread started by ReadWriteParameters. The callback is invoked exactly once,
        /// from the finally block, with Succeeded, Aborted or Failed. It runs on this worker
        /// thread, not on the caller's thread.
        /// </summary>
        private void ProcessTransactions(
            BusMappingJobBase busMappingJob, 
            IWorkingCopy workingCopy, 
            FdtList<TransactionRequest> transactionRequests, 
            ParameterAccessFinishedCallback finishedCallback,
            object callbackObject)
        {
            // Initialize the result as succeeded.
            ParameterAccessResult parameterAccessResult = ParameterAccessResult.Succeeded;
            try
            {
                // Dispatch all TransactionRequests and wait for all responses to come.
                FdtList<TransactionResponse> transactionResponses = this.DispatchRequestsAndWaitForAllFinished(transactionRequests);

                // The abort flag is checked after all responses have arrived. Partial responses
                // from an aborted run are therefore never mapped or committed.
                if (this.IsNotAborted())  // Process, only if not aborted.
                {
                    // A request that failed with an exception has no response, so the job failed.
                    if (transactionResponses.Count < transactionRequests.Count)
                    {
                        throw new FxmException("A parameter access request got no response!");
                    }

                    // Update the every parameter of the working copy by the TransactionResponses.
                    busMappingJob.MapTransactionResponses(
                        transactionResponses,
                        transactionRequests);

                    // Commit any changes applied by the MapTransactionResponse method.
                    // Normally, a successful read or write job should lead to modified parameters.
                    workingCopy.CommitChanges();

                    // Every process finished without any error or abort. Done successfully.
                }
                else
                {
                    // If aborted, set the result respectively.
                    parameterAccessResult = ParameterAccessResult.Aborted;
                }
            }
            catch (Exception exception)
            {
                // Set the result as failed.
                parameterAccessResult = ParameterAccessResult.Failed;
                // Logging
                FxmExceptionHandler.LogSystemException(exception);
            }
            finally
            {
                // Call the callback if specified.
                if (finishedCallback != null)
                {
                    // An exception thrown by the callback escapes the finally block, and on this
                    // thread nothing catches it.
                    finishedCallback(parameterAccessResult, callbackObject);
                }
            }
        }

        /// <summary>
        /// Dispatch the specified requests and wait for all responses to come.
        /// </summary>
        /// <param name="transactionRequests">The requests to dispatch.</param>
        /// <returns>The responses.</returns>
        private FdtList<TransactionResponse> DispatchRequestsAndWaitForAllFinished(
            FdtList<TransactionRequest> transactionRequests)
        {
            // Each transaction is dispatched to its own worker thread of the thread pool.
            // Access to the CIP Access Synchron is synchronized by a lock.
            // This method returns after all transactions are finished.

            // If a transaction is finished, add the response to here.
            FdtList<TransactionResponse> transactionResponses = new FdtList<TransactionResponse>();
            // If remainingTransactions comes to 0, the ManualResetEvent will be triggered.
            int remainingTransactions = transactionRequests.Count;
            // Each request runs on a thread-pool item. Items take the shared lock one at a time,
            // so the order in which responses are added is not guaranteed to match the order of
            // the requests.
            using (ManualResetEvent finishedEvent = new ManualResetEvent(false))
            {
                // For each request, queue the callback to the worker thread pool.
                foreach (TransactionRequest request in transactionRequests)
                {
                    // remainingTransactions is captured by the lambda, so every item decrements
                    // the same variable by ref. The last item to finish signals finishedEvent.
                    ThreadPool.QueueUserWorkItem(_ => ProcessOneTransaction(
                        request, transactionResponses, ref remainingTransactions, finishedEvent));
                }

                // Block thread execution until all transactions have completed
                // and the main object has been notified.
                if (transactionRequests.Count > 0)
                {
                    // With zero requests, no item would ever set the event, so the wait is
                    // skipped. Otherwise the wait has no timeout, and it relies on every item
                    // reaching its finally block.
                    finishedEvent.WaitOne();
                }
            }
            // The list can hold fewer responses than there were requests when items were skipped
            // because of an abort or failed with an exception.
            return transactionResponses;
        }

        /// <summary>
        /// Callback for the worker thread queued in the DispatchRequestsAndWaitForAllFinished().
        /// </summary>
        private void ProcessOneTransaction(
            TransactionRequest request, 
            FdtList<TransactionResponse> transactionResponses,
            ref int remainingTransactions, 
            ManualResetEvent finishedEvent)
        {
            // Lock to sync with other methods using _cipAccessSynchron.
            lock (_cipAccessSynchronLock)
            {
                // Exceptions are logged, not rethrown, so one failed request does not stop the
                // others or block the countdown.
                try
                {
                    // Skipped requests still count down, so the waiting thread is released after
                    // an abort.
                    if (this.IsNotAborted())
                    {
                        // Make the BusMappingJob targeted device excute read or write of parameters.
                        CipTransactionResponse response = _cipAccessSynchron.DataExchange(request as CipTransactionRequest);

                        // Add the response to the list.
                        transactionResponses.Add(response);
                    }
                }
                catch (Exception exception)
                {
                    // Logging
                    FxmExceptionHandler.LogSystemException(exception);
                }
                finally
                {
                    // The decrement stays in finally so the count reaches 0 even on an exception.
                    // The event is set only by the last item, for example after three decrements
                    // of a count of 3.
                    if (Interlocked.Decrement(ref remainingTransactions) == 0)
                    {
                        finishedEvent.Set();
                    }
                }
            }
        }

        private bool IsNotAborted()
        {
            // A zero timeout tests the event without blocking. Because it is a ManualResetEvent,
            // it stays signalled until Reset.
            return !_abortEvent.WaitOne(0);
        }

        #endregion
    }
}
