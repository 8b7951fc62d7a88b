/*
 * Runs the connect and release sequence for a device reached by IP address, through a CIP
 * communication handler, a DTM object built on that handler and a heartbeat service built on the
 * DTM object. Initialize must run first: it stores the collaborators, builds one settings reader
 * from the configuration path and initializes the handler, DTM object, device type checker,
 * firmware comparer and heartbeat service in dependency order. PrepareCommunication then connects
 * to the device, verifies its type, connects to the DTM object, reads its current state,
 * optionally compares checksums, checks firmware and starts the heartbeat. Each failing step
 * undoes what it opened, shows a localized dialog and throws a failure exception that becomes a
 * false return. PrepareToReleaseCommunication undoes these steps in reverse order.
 */
namespace TORBEVEX.CipCommunication
{
    using System;
    using System.Threading;
    using Fdt.Dtm.Cip.EtherNetIP;
    using Fdt.Dtm.Network.Cip;
    using TORBEVEX.ConfigurationController.Cet;
    using TORBEVEX.Exceptions;
    using TORBEVEX.Interop.Interfaces;
    using TORBEVEX.UtilityLib;

    /// <summary>
    /// Implements ICommunicationController interface.
    /// CommunicationController class contains all the CIP and DTM Object communications operations.
    /// </summary>
    public class CommunicationController : ICommunicationController
    {
        /// <summary>
        /// Gets a value indicating whether CommunicationController is initialized and ready to use.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Gets the CipCommunicationHandler instance for CommunicationController to use.
        /// </summary>
        public CipCommunicationHandler CommunicationHandler { get; private set; }

        #region Private fields

        // Handles language internationalization support
        private ILanguageSupport _languageSupport;

        // Provides user dialog interface
        private IUserDialogService _userDialogService;

        // Logger instance for logging purpose
        private ILogger _logger;

        // Used to check if the device to be connected matches the expectation
        private readonly DeviceTypeChecker _deviceTypeChecker = new DeviceTypeChecker();

        // Build a CipDtmObject instance which encapsulates all CIP Dtm Object communication APIs
        private readonly CipDtmObject _cipDtmObject = new CipDtmObject();

        // Used to check if the version of the device is compatible with automatic firmware update
        private readonly FirmwareVersionComparer _firmwareVersionComparer = new FirmwareVersionComparer();

        // Used to run a heartbeat service
        private readonly HeartBeatService _heartBeatService = new HeartBeatService();

        // Provides CET control DTM configuration hander to calculate Prm Checksum
        private CetControlDtmConfigurationHander _dtmConfigurationHandler; 

        // Used to read configuration settings from DtmConfig.xml
        private DtmSettingsReader _dtmSettingsReader; 

        // Notify to WPF for Application Monitoring, Issue#38690. It may enter into the comparison checksum method of CommunicationController 
        private IChecksumStateNotify _checksumStateNotify;

        #endregion

        /// <summary>
        /// The default constructor of CommunicationController class.
        /// </summary>
        public CommunicationController()
        {
            // Stays false until Initialize completes; CheckIfInitialized reads it to reject
            // PrepareCommunication and PrepareToReleaseCommunication on an unprepared instance.
            this.IsInitialized = false;
            // The handler exists from construction, so the property is never null, but it is only
            // configured when Initialize passes it the CIP access object, logger and settings
            // reader.
            this.CommunicationHandler = new CipCommunicationHandler();
        }

        /// <summary>
        /// Initializes the CommunicationController instance.
        /// </summary>
        /// <param name="cipAccessSynchron">
        /// The CipAccessSynchron instance which encapsulates CIP communication APIs.
        /// </param>
        /// <param name="languageSupport">
        /// Provides language internationalization support.
        /// </param> 
        /// <param name="userDialogService">
        /// Provides user dialog interface.
        /// </param> 
        /// <param name="logger">
        /// The logger instance for logging purpose.
        /// </param>
        /// <param name="dtmConfigFilePath">
        /// The Dtm configuration file path.
        /// </param>
        /// <param name="dtmConfigurationHandler">
        /// Provides CET control DTM configuration handler to calculate Prm Checksum.
        /// </param>
        /// <param name="checksumStateNotify">
        /// Notify to WPF for Application Monitoring, Issue#38690. It may enter into the comparison checksum method of CommunicationController.
        /// </param>
        public void Initialize(
            ICipAccessSynchron cipAccessSynchron,
            ILanguageSupport languageSupport,
            IUserDialogService userDialogService,
            ILogger logger,
            string dtmConfigFilePath,
            CetControlDtmConfigurationHander dtmConfigurationHandler,
            IChecksumStateNotify checksumStateNotify)
        {
            // Every dependency is checked before any field is assigned, so a null argument throws
            // FxmException and leaves the fields and IsInitialized as they were; dtmConfigFilePath
            // is the one argument not checked here and goes straight to DtmSettingsReader.
            if (null == cipAccessSynchron)
            {
                throw new FxmException("The specified ICipAccessSynchron instance is null!");
            }

            if (null == languageSupport)
            {
                throw new FxmException("The specified ILanguageSupport instance is null!");
            }

            if (null == userDialogService)
            {
                throw new FxmException("The specified IUserDialogService instance is null!");
            }

            if (null == logger)
            {
                throw new FxmException("The specified ILogger instance is null!");
            }

            if (null == dtmConfigurationHandler)
            {
                throw new FxmException("The specified CetControlDtmConfigurationHander instance is null!");
            }

            if (null == checksumStateNotify)
            {
                throw new FxmException("The specified ChecksumStateNotify instance is null!");
            }

            _languageSupport = languageSupport;
            _userDialogService = userDialogService;
            _logger = logger;
            _dtmConfigurationHandler = dtmConfigurationHandler;
            // This single reader is shared by the communication handler, the device type checker,
            // the firmware comparer and NeedToCompareChecksum, so all of them read the same
            // configuration file.
            _dtmSettingsReader = new DtmSettingsReader(dtmConfigFilePath);
            _checksumStateNotify = checksumStateNotify;

            // Order matters: the handler is initialized before the DTM object that receives it,
            // and the DTM object before the heartbeat service that receives it.
            CommunicationHandler.Initialize(cipAccessSynchron, _logger, _dtmSettingsReader);
            _cipDtmObject.Initialize(CommunicationHandler, _languageSupport);
            _deviceTypeChecker.Initialize(_dtmSettingsReader);
            _firmwareVersionComparer.Initialize(_dtmSettingsReader);
            _heartBeatService.Initialize(_cipDtmObject);

            // Set only after every sub-initialization has returned; if one of them throws, this
            // line is not reached.
            this.IsInitialized = true;
        }

        /// <summary>
        /// Starts to prepare communication with all the necessary steps.
        /// </summary>
        /// <param name="ipAddress">
        /// The IP address string for connection.
        /// </param>
        /// <returns>
        /// If communication is ready, return true, otherwise, return false.
        /// </returns>
        public bool PrepareCommunication(string ipAddress)
        {
            // Runs outside the try, so an uninitialized instance produces an FxmException for the
            // caller instead of a false return.
            CheckIfInitialized();

            // The steps depend on their order: the type check and DTM object connect need the
            // device connection, and the checksum and firmware checks read the current state that
            // GetDtmObjectCurrentState fills in; each failing step tears down its own connections
            // before throwing.
            try
            {
                this.ConnectToDevice(ipAddress);
                this.CheckDeviceType();
                this.ConnectToDtmObject();
                this.GetDtmObjectCurrentState();
                // A checksum mismatch only shows a dialog and updates the notifier, it does not
                // throw, so preparation goes on to the firmware check either way.
                this.CompareChecksum();
                this.CompareFirmwareVersion();
                this.StartHeartBeatService();

                return true;
            }
            catch (FxmPrepareCommunicationFailureException exception)
            {
                // For this type of exception, it has been logged detailed error messages correspondingly before it is generated,
                // So just log this generic error message.
                FxmExceptionHandler.LogException(exception);
                // A false return means the failing step has already sent its disconnects and shown
                // its dialog, so the caller has nothing more to undo.
                return false;
            }
            catch (FxmException)
            {
                // Any other FxmException, such as one from the guard inside a step, propagates
                // with its type unchanged.
                throw;
            }
            catch (Exception exception)
            {
                // Exceptions outside the Fxm family are wrapped, so callers only need to handle
                // FxmException.
                throw new FxmException("Failed to prepare communication!", exception);
            }
        }

        /// <summary>
        /// Starts to prepare to release communication with all the necessary steps.
        /// </summary>
        /// <returns>
        /// If it prepares to release communication successfully, return true, otherwise, return false.
        /// </returns>
        public bool PrepareToReleaseCommunication()
        {
            // Same guard as in PrepareCommunication, thrown outside the try.
            CheckIfInitialized();

            try
            {
                // Teardown runs in reverse order of setup; the heartbeat service was initialized
                // with the DTM object, so it is stopped before that object disconnects.
                this.StopHeartBeatService();
                // A failed DTM object disconnect is only logged there, so the device disconnect
                // below still runs.
                this.DisconnectFromDtmObject();
                this.DisconnectFromDevice();
            }
            catch (FxmException exception)
            {
                // Release failures are logged and reported as false.
                FxmExceptionHandler.LogException(exception);
                // Only an exception gives false; a heartbeat stop failure shows its dialog without
                // throwing, so that case still returns true.
                return false;
            }
            catch (Exception exception)
            {
                // Non-Fxm exceptions are wrapped so the caller sees a single exception family.
                throw new FxmException("Failed to prepare to release communication!", exception);
            }

            return true;
        }

        #region Private methods for communication prepare phase

        private void CheckIfInitialized()
        {
            if (!this.IsInitialized)
            {
                throw new FxmException("CommunicationController instance has NOT been initialized yet!");
            }
        }

        /// <summary>
        /// The connect request carries the identity the checker expects, built by BuildScanInfo,
        /// together with the node address made from the given IP string.
        /// </summary>
        private void ConnectToDevice(string ipAddress)
        {
            // Build an IP node address instance
            EtherNetIPNodeAddress ipNodeAddress = new EtherNetIPNodeAddress(ipAddress);

            // Build scan info for dtmCIP to send connect request
            EtherNetIPDeviceScanInfo scanInfo = this.BuildScanInfo(ipNodeAddress);

            bool result = this.CommunicationHandler.SendConnectRequest(ipNodeAddress, scanInfo);
            if (!result)
            {
                // No connection exists after a failed request, so nothing is torn down before
                // throwing.
                throw new FxmPrepareCommunicationFailureException("ConnectToDevice() failed! IP address=" + ipAddress);
            }
        }

        private void DisconnectFromDevice()
        {
            this.CommunicationHandler.SendDisconnectRequest();
        }

        private void CheckDeviceType()
        {
            // The worker writes this captured local; thread.Join blocks the caller until the
            // worker ends, so the value is read only after it has been set.
            bool isExpectedDevice = false;

            // This operation may takes more time (about 36 seconds) to complete,
            // it should not be executed in GUI thread so that GUI is still active.
            Thread thread = new Thread(() =>
                {
                    isExpectedDevice = _deviceTypeChecker.VerifyConnectedDevice(this.CommunicationHandler);
                });
            thread.Start();
            thread.Join();

            if (!isExpectedDevice)
            {
                // At this point only the device connection is open, so only the device disconnect
                // is sent before the dialog explains the mismatch.
                this.CommunicationHandler.SendDisconnectRequest();
                this.ShowUserDialogForDeviceCheckFailure();

                throw new FxmPrepareCommunicationFailureException("CheckDeviceType() failed!");
            }
        }

        private void ConnectToDtmObject()
        {
            // Same worker-thread-and-Join pattern as CheckDeviceType: the calling thread waits for
            // Connect to finish before reading the result.
            bool isConnectedToDtmObject = false; 
            Thread thread = new Thread(() =>
                {
                    isConnectedToDtmObject = _cipDtmObject.Connect();
                }); 

            thread.Start();
            thread.Join();

            if (!isConnectedToDtmObject)
            {
                // The error text is taken from the failed Connect and passed to the dialog, after
                // the DTM object connect has failed.
                string errorMessage = _cipDtmObject.LastErrorMessage;

                // The DTM object did not connect, so only the device connection is closed.
                this.CommunicationHandler.SendDisconnectRequest();
                this.ShowUserDialogForDtmObjectCommandFailure(DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Connect, errorMessage);

                throw new FxmPrepareCommunicationFailureException("ConnectToDtmObject() failed!");
            }
        }

        private void DisconnectFromDtmObject()
        {
            // Runs Disconnect on a worker thread and joins it, the same way the connect does.
            bool isSuccessful = false;
            Thread thread = new Thread(() =>
                {
                    isSuccessful = _cipDtmObject.Disconnect();
                });

            thread.Start();
            thread.Join();

            if (!isSuccessful)
            {
                // Although DTM Object Disconnect is failed, we still need to disconnect from device since we have
                // connected to device just now, so I do not throw a FxmException here, we can still can do a retry.
                string errorMessage = _cipDtmObject.LastErrorMessage;
                // The failure is logged at error level with the localized outline and the object's
                // error text; no dialog is shown and no exception is thrown, so release continues.
                string exceptionMessage = this.GetNls("DTM_OBJECT_DISCONNECT_FAILED_DIALOG_OUTLINE") + "\n\n" + errorMessage;
                _logger.LogMessage(LoggerLevel.LOGLEVEL_ERROR, "TORBEVEX.CipCommunication", "CommunicationController.DisconnectFromDtmObject()", exceptionMessage);
            }
        }

        /// <summary>
        /// Used once both the DTM object and the device may be connected: the DTM object disconnect
        /// result is ignored and the device disconnect is always sent afterwards. Callers are the
        /// state-read failure, the heartbeat start failure and the heartbeat error callback.
        /// </summary>
        private void SendDisconnectRequestToDtmObjectAndDevice()
        {
            Thread thread = new Thread(() =>
            {
                this._cipDtmObject.Disconnect();
            });
            thread.Start();
            thread.Join();

            this.CommunicationHandler.SendDisconnectRequest();
        }

        private void GetDtmObjectCurrentState()
        {
            // A successful GetCurrentState fills _cipDtmObject.CurrentState, which the checksum
            // comparison, the firmware comparison and LogDtmObjectCurrentState read afterwards.
            bool isSuccessful = false;

            Thread thread = new Thread(() =>
                {
                    isSuccessful = _cipDtmObject.GetCurrentState();
                });

            thread.Start();
            thread.Join();

            if (!isSuccessful)
            {
                // Captured before the teardown, which calls Disconnect on this same object, so the
                // dialog shows the text taken right after the state request failed.
                string errorMessage = _cipDtmObject.LastErrorMessage;

                this.SendDisconnectRequestToDtmObjectAndDevice();
                this.ShowUserDialogForDtmObjectCommandFailure(DtmObjectSupportedDtmPlcCommand.Cmd_PRM_GetCurrentState, errorMessage);

                throw new FxmPrepareCommunicationFailureException("GetDtmObjectCurrentState() failed!");
            }

            // The state is logged only when the read succeeded.
            this.LogDtmObjectCurrentState();
        }

        private void CompareChecksum()
        {
            // When the setting is off, missing or unreadable, the method returns without touching
            // the notifier, so no checksum state is reported for this connection.
            if (!this.NeedToCompareChecksum())
            {
                return;
            }

            try
            {
                // Both values are compared as plain uint; for example device 0x1A2B3C4D against
                // configured 0x1A2B3C4D reports true, while 0x1A2B3C4D against 0x1A2B3C4E shows
                // the dialog and reports false. The connection stays open in both cases.
                uint deviceChecksum = _cipDtmObject.CurrentState.CurrentConfCrc;
                uint dtmPrmChecksum = _dtmConfigurationHandler.GetPrmChecksum();

                bool result = deviceChecksum == dtmPrmChecksum;

                if (!result)
                {
                    this.ShowUserDialogForCompareChecksumFailure(deviceChecksum, dtmPrmChecksum);
                    // Set false to ChecksumStateNotify, Issue#38690, Application Monitoring of ControlDTM.
                    _checksumStateNotify.SetState(false);
                }
                else
                {
                    // Set true to ChecksumStateNotify, Issue#38690, Application Monitoring of ControlDTM.
                    _checksumStateNotify.SetState(true);
                }
                
            }
            catch (FxmChecksumException exception)
            {
                // Only FxmChecksumException raised in the try is handled here: a dialog plus a log
                // entry, the notifier is left unchanged and preparation continues. Other
                // exceptions go up to PrepareCommunication.
                this.ShowUserDialogForGetDtmChecksumFailure();
                FxmExceptionHandler.LogException(exception);
            }
        }

        private bool NeedToCompareChecksum()
        {
            try
            {
                // bool.Parse accepts "true" or "false" in any letter case with surrounding
                // whitespace, so "True" gives true; any other text such as "yes", or a null value,
                // throws and is caught below.
                bool compareChecksum = bool.Parse(_dtmSettingsReader.GetProperty("CommunicationSettings", "CompareChecksum"));
                return compareChecksum;
            }
            catch (Exception)
            {
                // Any failure while reading or parsing the setting turns the comparison off
                // instead of stopping preparation.
                return false;
            }
        }

        private void CompareFirmwareVersion()
        {
            // CurrentState was filled in by GetDtmObjectCurrentState earlier in
            // PrepareCommunication.
            Version deviceFirmwareVersion = _cipDtmObject.CurrentState.FirmwareVersion;
            bool result = _firmwareVersionComparer.CompareFirmwareVersion(deviceFirmwareVersion);
            if (!result)
            {
                FxmPrepareCommunicationFailureException exception;
                // Teardown runs inside its own try so that an exception from it becomes the inner
                // exception of the failure exception instead of replacing it.
                try
                {
                    this.DisconnectFromDtmObject();
                    this.DisconnectFromDevice();

                    exception = new FxmPrepareCommunicationFailureException("CompareFirmwareVersion() failed!");
                }
                catch (FxmException fxmException)
                {
                    exception = new FxmPrepareCommunicationFailureException(
                        "CompareFirmwareVersion() failed!", fxmException);
                }
                catch (Exception ex)
                {
                    exception = new FxmPrepareCommunicationFailureException("CompareFirmwareVersion() failed!", ex); 
                }

                // The dialog appears after the teardown whatever its outcome, listing the
                // compatible version from the comparer next to the device's version.
                this.ShowUserDialogForCompareFirmwareVersionFailure(
                    _firmwareVersionComparer.CompatibleFirmwareVersion,
                    deviceFirmwareVersion);

                // Thrown after the dialog; PrepareCommunication catches it, logs it and returns
                // false.
                throw exception;
            }
        }

        private void StartHeartBeatService()
        {
             // HandleHeartBeatServiceError is passed as the callback the service can invoke when
             // the heartbeat fails after a successful start.
             bool result = _heartBeatService.Start(this.HandleHeartBeatServiceError);
             
             // The outcome is logged at information level in both cases, so a start failure
             // appears in the log without an error level.
             string message = result ? "The heartbeat service started successfully."
                 :"Failed to start the heartbeat service!";
            _logger.LogMessage(
                LoggerLevel.LOGLEVEL_INFORMATION,
                "TORBEVEX.CipCommunication",
                "CommunicationController.StartHeartBeatService()",
                message);

             if (!result)
             {
                 // Both the DTM object and the device are connected at this point, so both are
                 // torn down before the dialog and the throw.
                 this.SendDisconnectRequestToDtmObjectAndDevice();
                 this.ShowUserDialogForStartHeartBeatServiceFailure();
                 
                 throw new FxmPrepareCommunicationFailureException("StartHeartBeatService() failed!");
             }
        }

        private void StopHeartBeatService()
        {
            // A stop failure is logged and shown in a dialog but never thrown, so the release goes
            // on to disconnect the DTM object and the device.
            bool result = _heartBeatService.Stop();

            string message = result ? "The heartbeat service stopped successfully."
                : "Error occurred while stopping the heartbeat service!";
            _logger.LogMessage(
                LoggerLevel.LOGLEVEL_INFORMATION,
                "TORBEVEX.CipCommunication",
                "CommunicationController.StopHeartBeatService()",
                message);
            if (!result)
            {
                this.ShowUserDialogForStopHeartBeatServiceFailure();
            }
        }

        private void HandleHeartBeatServiceError()
        {
            // Tears down the DTM object and device connections without showing a dialog or
            // throwing.
            this.SendDisconnectRequestToDtmObjectAndDevice();
        }

        #endregion

        #region Some helper private methods

        private EtherNetIPDeviceScanInfo BuildScanInfo(EtherNetIPNodeAddress ipNodeAddress)
        {
            // All six identity values come from the checker's expected device type, so the connect
            // request and the later type check describe the same device.
            ushort vendorId = _deviceTypeChecker.ExpectedDeviceType.VendorId;
            ushort deviceType = _deviceTypeChecker.ExpectedDeviceType.DeviceType;
            ushort productCode = _deviceTypeChecker.ExpectedDeviceType.ProductCode;
            string productName = _deviceTypeChecker.ExpectedDeviceType.ProductName;
            byte majorRevision = _deviceTypeChecker.ExpectedDeviceType.MajorRevision;
            byte minorRevision = _deviceTypeChecker.ExpectedDeviceType.MinorRevision;

            return new EtherNetIPDeviceScanInfo(
                    ipNodeAddress,
                    vendorId,
                    deviceType,
                    productCode,
                    productName,
                    majorRevision,
                    minorRevision);
        }

        private string GetNls(string nlsKey)
        {
            // Resolves a localization key through the language support given to Initialize; it
            // must not run before Initialize has stored it.
            return _languageSupport.GetNlsString(nlsKey);
        }

        private void ShowUserDialogForDeviceCheckFailure()
        {
            // The message is built as outline, blank line, expected identity, blank line, then the
            // connected identity or a fallback text.
            string dialogTitle = this.GetNls("DEVICE_TYPE_CHECK_FAILED_DIALOG_TITLE");
            string dialogOutline = this.GetNls("DEVICE_TYPE_CHECK_FAILED_DIALOG_OUTLINE");
            string dialogMessage = dialogOutline + "\n\n";

            string expectedTypeMessage = this.GetNls("DEVICE_TYPE_CHECK_FAILED_DIALOG_MESSAGE_EXPECTED_DEVICE_TYPE");
            // The localized template receives five values in this order: vendor id, device type,
            // product code, major revision, minor revision; the product name is not part of it.
            dialogMessage += string.Format(
                expectedTypeMessage,
                _deviceTypeChecker.ExpectedDeviceType.VendorId,
                _deviceTypeChecker.ExpectedDeviceType.DeviceType,
                _deviceTypeChecker.ExpectedDeviceType.ProductCode,
                _deviceTypeChecker.ExpectedDeviceType.MajorRevision,
                _deviceTypeChecker.ExpectedDeviceType.MinorRevision);
            dialogMessage += "\n\n";

            // When the checker holds no connected identity, a fixed localized message takes the
            // place of the second identity block.
            if (null != _deviceTypeChecker.ConnectedDeviceType)
            {
                string connectedTypeMessage = this.GetNls("DEVICE_TYPE_CHECK_FAILED_DIALOG_MESSAGE_CONNECTED_DEVICE_TYPE");
                dialogMessage +=
                    string.Format(
                        connectedTypeMessage,
                        _deviceTypeChecker.ConnectedDeviceType.VendorId,
                        _deviceTypeChecker.ConnectedDeviceType.DeviceType,
                        _deviceTypeChecker.ConnectedDeviceType.ProductCode,
                        _deviceTypeChecker.ConnectedDeviceType.MajorRevision,
                        _deviceTypeChecker.ConnectedDeviceType.MinorRevision);
            }
            else
            {
                string noConnectedTypeMessage = this.GetNls("DEVICE_TYPE_CHECK_FAILED_DIALOG_MESSAGE_NO_CONNECTED_DEVICE_TYPE");
                dialogMessage += noConnectedTypeMessage;
            }

            _userDialogService.ShowDialog(IconType.IconError, dialogTitle, dialogMessage);
        }

        private void ShowUserDialogForCompareChecksumFailure(uint deviceChecksum, uint dtmPrmChecksum)
        {
            string dialogTitle = this.GetNls("DTM_OBJECT_COMPARECHECKSUM_FAILED_DIALOG_TITLE");
            string dialogOutline = this.GetNls("DTM_OBJECT_COMPARECHECKSUM_FAILED_DIALOG_OUTLINE");
            string dialogMessage = dialogOutline + "\n\n";
            // Both checksums are shown as eight uppercase hex digits, so 0x1A2B becomes
            // "00001A2B", making short values line up.
            dialogMessage += string.Format(this.GetNls("DTM_OBJECT_COMPARECHECKSUM_FAILED_DIALOG_MESSAGE"), deviceChecksum.ToString("X8"), dtmPrmChecksum.ToString("X8"));

            // Checksum and firmware dialogs use NoIcon, while device, command and heartbeat
            // failures use IconError.
            _userDialogService.ShowDialog(IconType.NoIcon, dialogTitle, dialogMessage);
        }

        private void ShowUserDialogForGetDtmChecksumFailure()
        {
            string dialogTitle = this.GetNls("DTM_OBJECT_GETDTMCHECKSUM_FAILED_DIALOG_TITLE");
            string dialogMessage = this.GetNls("DTM_OBJECT_GETDTMCHECKSUM_FAILED_DIALOG_MESSAGE");

            _userDialogService.ShowDialog(IconType.NoIcon, dialogTitle, dialogMessage);
        }

        private void ShowUserDialogForCompareFirmwareVersionFailure(
            Version compatibleFirmwareVersion,
            Version deviceFirmwareVersion)
        {
            string dialogTitle = this.GetNls("DTM_OBJECT_COMPAREFIRMWAREVERSION_FAILED_DIALOG_TITLE");
            string dialogOutline = this.GetNls("DTM_OBJECT_COMPAREFIRMWAREVERSION_FAILED_DIALOG_OUTLINE");
            string dialogMessage = dialogOutline + "\n\n";
            // The Version objects are formatted by their own string form, for example 2.1.0.
            dialogMessage += string.Format(this.GetNls("DTM_OBJECT_COMPAREFIRMWAREVERSION_FAILED_DIALOG_MESSAGE"), compatibleFirmwareVersion, deviceFirmwareVersion);

            _userDialogService.ShowDialog(IconType.NoIcon, dialogTitle, dialogMessage);
        }

        private void ShowUserDialogForDtmObjectCommandFailure(DtmObjectSupportedDtmPlcCommand dtmObjectCommand, string errorMessage)
        {
            string dialogTitle, dialogOutline, dialogMessage;

            // Each supported command maps to its own pair of localized title and outline keys; an
            // unlisted value falls to a fixed English title naming the command.
            switch (dtmObjectCommand)
            {
                case DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Connect:
                    dialogTitle = this.GetNls("DTM_OBJECT_CONNECT_FAILED_DIALOG_TITLE");
                    dialogOutline = this.GetNls("DTM_OBJECT_CONNECT_FAILED_DIALOG_OUTLINE");
                    break;
                case DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Disconnect:
                    dialogTitle = this.GetNls("DTM_OBJECT_DISCONNECT_FAILED_DIALOG_TITLE");
                    dialogOutline = this.GetNls("DTM_OBJECT_DISCONNECT_FAILED_DIALOG_OUTLINE");
                    break;
                case DtmObjectSupportedDtmPlcCommand.Cmd_PRM_GetCurrentState:
                    dialogTitle = this.GetNls("DTM_OBJECT_GETCURRENTSTATE_FAILED_DIALOG_TITLE");
                    dialogOutline = this.GetNls("DTM_OBJECT_GETCURRENTSTATE_FAILED_DIALOG_OUTLINE");
                    break;
                case DtmObjectSupportedDtmPlcCommand.Cmd_PRM_HeartBeat:
                    dialogTitle = this.GetNls("DTM_OBJECT_HEARTBEAT_FAILED_DIALOG_TITLE");
                    dialogOutline = this.GetNls("DTM_OBJECT_HEARTBEAT_FAILED_DIALOG_OUTLINE");
                    break;
                default:
                    dialogTitle = "Invalid DTM Object command";
                    dialogOutline = string.Format("Invalid DTM Object command: {0}", dtmObjectCommand);
                    break;
            }

            // The error text follows a blank line; with an empty error text the message ends in
            // the two newlines.
            dialogMessage = dialogOutline + "\n\n" + errorMessage;

            // Shown with an error icon, like the device type and heartbeat failures.
            _userDialogService.ShowDialog(IconType.IconError, dialogTitle, dialogMessage);
        }

        private void ShowUserDialogForStartHeartBeatServiceFailure()
        {
            string dialogTitle = this.GetNls("START_HEARTBEAT_SERVICE_FAILED_DIALOG_TITLE");
            string dialogMessage = this.GetNls("START_HEARTBEAT_SERVICE_FAILED_DIALOG_MESSAGE");

            // Shown by StartHeartBeatService after the teardown and before it throws.
            _userDialogService.ShowDialog(IconType.IconError, dialogTitle, dialogMessage);
        }

        private void ShowUserDialogForStopHeartBeatServiceFailure()
        {
            string dialogTitle = this.GetNls("STOP_HEARTBEAT_SERVICE_FAILED_DIALOG_TITLE");
            string dialogMessage = this.GetNls("STOP_HEARTBEAT_SERVICE_FAILED_DIALOG_MESSAGE");

            // Shown by StopHeartBeatService only; release continues after it is dismissed.
            _userDialogService.ShowDialog(IconType.IconError, dialogTitle, dialogMessage);
        }

        private void LogDtmObjectCurrentState()
        {
            string currentState = "\n====== The DTM Object's current state ======\n";
            // Nine fields are written one per line; CurrentConfCrc appears in decimal here,
            // whereas the checksum dialog shows it in hex.
            currentState += string.Format(
                "FxmOpState: {0}\nCurrentConfCrc: {1}\nFirmwareVersion: {2}\nFxmFbState: {3}\nFileConfVer: {4}\nEipStackVer: {5}\nHiSupportedFileConfVer: {6}\nHardwareRevision: {7}\nEipInterfaceVersion: {8}\n",
                _cipDtmObject.CurrentState.FxmOpState,
                _cipDtmObject.CurrentState.CurrentConfCrc,
                _cipDtmObject.CurrentState.FirmwareVersion,
                _cipDtmObject.CurrentState.FxmFbState,
                _cipDtmObject.CurrentState.FileConfVer,
                _cipDtmObject.CurrentState.EipStackVer,
                _cipDtmObject.CurrentState.HiSupportedFileConfVer,
                _cipDtmObject.CurrentState.HardwareRevision,
                _cipDtmObject.CurrentState.EipInterfaceVersion);
            currentState += "================================\n";

            // The source reported is GetDtmObjectCurrentState, its only caller, which logs this
            // after a successful state read.
            _logger.LogMessage(
                    LoggerLevel.LOGLEVEL_INFORMATION,
                    "TORBEVEX.CipCommunication",
                    "CommunicationController.GetDtmObjectCurrentState()",
                    currentState);
        }

        #endregion // Some helper private methods
    }
}
