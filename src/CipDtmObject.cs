/*
 * Implements a request/response client for a device's DTM object over explicit CIP messaging.
 * After Initialize supplies a communication handler and language support, Connect obtains a
 * ConnectionId and a heart-beat polling frequency, and GetCurrentState, HeartBeat and Disconnect
 * then send that ConnectionId in their requests. Each public method builds a byte frame with
 * BuildTransactionRequestData, wraps it in a CipTransactionRequest addressed to one fixed class
 * and instance, sends it through the handler and passes the reply to a matching Handle method. The
 * Handle methods check the reply's size, service, command echo, length field and status in that
 * order, and store a localized text in LastErrorMessage when a check fails. Failures are logged
 * and reported as false rather than thrown; the exceptions are the initialized and connected
 * preconditions, which throw to the caller.
 */
using System;
using System.Collections.Generic;
using Fdt.Communication.Cip;
using Fdt.Cip;
using System.Linq;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using TORBEVEX.Exceptions;
using Schneider.CIPLibrary.Communication.Cip.Util;
using TORBEVEX.UtilityLib;
using Fdt.Communication;
using System.Collections;
using TORBEVEX.Interop.Interfaces;

namespace TORBEVEX.CipCommunication
{
    /// <summary>
    /// Possible values for response status.
    /// Refer to: 1756-made-dtm-Pdf-E for meanings of each status value.
    /// </summary>
    internal enum DtmObjectResponseStatus : byte
    {
        /// <summary>
        /// Only Cmd_PRM_Return_OK counts as success in the status checks below; any other byte,
        /// listed here or not, makes the command fail.
        /// </summary>
        Cmd_PRM_Return_OK = 0,
        Cmd_PRM_Reboot_required = 1,
        Cmd_PRM_Exceed_MAX_number_DTM = 2,
        Cmd_PRM_Bad_Size = 3,
        Cmd_PRM_Master_Already_present = 4,
        Cmd_PRM_Bad_Connection_ID = 5,
        Cmd_PRM_File_Not_Found = 6,
        Cmd_PRM_Flash_Action_on_track = 7,
        Cmd_PRM_Bad_DTM_Bus_Master_State = 8,
        Cmd_PRM_DTM_Bus_Master_Config_Error = 9,
        Cmd_PRM_Cannot_Download_FDR_Flash = 10,
        Cmd_PRM_Cannot_Download_Flash = 11,
        Cmd_PRM_Cannot_Erase_Flash = 12,
        Cmd_PRM_Erase_Flash_Failed = 13,
        Cmd_PRM_Program_Flash_Failed = 14,
        Cmd_PRM_Upload_FDR_Failed = 15,
        Cmd_PRM_CRC_Error_Failed = 16,
        Cmd_PRM_Unexpected_Error = 17,
        Cmd_PRM_DPM_Write_Error = 18,
        Cmd_PRM_DPM_Read_Error = 19,
        Cmd_PRM_Cannot_Launch_Detection = 20,
        Cmd_PRM_Detection_on_track = 21,
        Cmd_PRM_Detection_Not_Started = 22,
        Cmd_PRM_Detection_Bad_FDL_ID = 23,
        Cmd_PRM_Detection_FDL_unavailable = 24,
        Cmd_PRM_Detection_More_Data_Available = 25,
        Cmd_PRM_Cannot_Launch_Diagnosis = 26,
        Cmd_PRM_Diagnosis_on_track = 27,
        Cmd_PRM_Diagnosis_Not_Started = 28,
        Cmd_PRM_Diagnosis_Bad_FDL_ID = 29,
        Cmd_PRM_Diagnosis_FDL_unavailable = 30,
        Cmd_PRM_Cannot_Launch_SetAddress = 31,
        Cmd_PRM_SetAddress_on_track = 32,
        Cmd_PRM_SetAddress_Not_Started = 33,
        Cmd_PRM_SetAddress_Bad_FDL_ID = 34,
        Cmd_PRM_SetAddress_FDL_unavailable = 35,
        Cmd_PRM_Cannot_Launch_GlobalControl = 36,
        Cmd_PRM_GlobalControl_on_track = 37,
        Cmd_PRM_GlobalControl_Not_Started = 38,
        Cmd_PRM_GlobalControl_Bad_FDL_ID = 39,
        Cmd_PRM_GlobalControl_FDL_unavailable = 40,
        Cmd_PRM_FileIsMissing = 41,
        Cmd_PRM_Diagnosis_internal_result = 128,
        Cmd_PRM_Firm_File_Imcompatible_with_Prm = 244,
        Cmd_PRM_Invalid_Firmware_File = 245,
        Cmd_PRM_Incompatible_EIP_Interface = 246,
        Cmd_PRM_Not_A_PRM_Device = 247,
        Cmd_PRM_EIP_Free_Mutex_Failed = 248,
        Cmd_PRM_EIP_Init_Mutex_Failed = 249,
        Cmd_PRM_EIP_Exit_Failed = 250,
        Cmd_PRM_EIP_AlreadyInUse = 251,
        Cmd_PRM_EIP_Init_Failed = 252,
        Cmd_PRM_Load_PfbMan32 = 253,
        Cmd_PRM_Ftp_Problem = 254,
        Cmd_PRM_EIP_Timeout = 255
    }

    /// <summary>
    /// Supported commands of DTM-PLC service communication.
    /// Refer to: 1756-GATEWAY-DTM-UM200_DOC.pdf for documentations of each supported DTM-PLC command.
    /// </summary>
    internal enum DtmObjectSupportedDtmPlcCommand : byte
    {
        /// <summary>
        /// A reply echoes these codes plus 128, so Connect 0x01 comes back as 129 (0x81);
        /// CheckResponseCommand enforces this. Of these commands, this class sends only Connect,
        /// GetCurrentState, HeartBeat and Disconnect.
        /// </summary>
        Cmd_PRM_Connect = 0x01,
        Cmd_PRM_GetCurrentState = 0x02,
        Cmd_PRM_HeartBeat = 0x03,
        Cmd_PRM_Download_Config = 0x04,
        Cmd_PRM_Download_Config_Result = 0x05,
        Cmd_PRM_Erase_Config = 0x06,
        Cmd_PRM_Erase_Config_Result = 0x07,
        Cmd_PRM_Send_Bus_Master = 0x08,
        Cmd_PRM_Disconnect = 0x09,
        Cmd_PRM_NetworkDetection = 0x0A,
        Cmd_PRM_NetworkDetection_Result = 0x0B,
        Cmd_PRM_Reserved_1 = 0x0C,
        Cmd_PRM_SlaveDiagnosis = 0x0D,
        Cmd_PRM_SlaveDiagnosis_Result = 0x0E,
        Cmd_PRM_SetSlaveAddress = 0x0F,
        Cmd_PRM_SetSlaveAddress_Result = 0x10,
        Cmd_PRM_GlobalControl = 0x11,
        Cmd_PRM_GlobalControl_Result = 0x12,
        Cmd_PRM_Reserved_2 = 0x13,
        Cmd_PRM_Download_Firmware = 0x14,
        Cmd_PRM_Download_Firmware_Result = 0x15,
        Cmd_PRM_Erase_Firmware = 0x16,
        Cmd_PRM_Erase_Firmware_Result = 0x17,
        Cmd_PRM_NetworkDetection_Cancel = 0x18
    }


    /// <summary>
    /// Supported DTM services for DTM object of 1756-PRM
    /// </summary>
    internal enum DtmObjectSupportedService : byte
    {
        /// <summary>
        /// Every request built in this class uses Service_DTM_PLC, and every reply must carry the
        /// same value at byte index 1.
        /// </summary>
        Service_DPV1 = 0x01,
        Service_DTM_PLC = 0x02,
        Service_FDL = 0x03,
        Service_Read_Write_DPM = 0x04
    }
    /// <summary>
    /// This struct holds the current state information of a DTM object.
    /// </summary>
    internal struct DtmObjectCurrentState
    {
        /// <summary>
        /// GetDtmObjectCurrentState fills these fields from a GetCurrentState reply. A default
        /// instance has zero numbers and null Version fields, and CurrentState holds such a default
        /// until a GetCurrentState call succeeds.
        /// </summary>
        internal UInt32 FxmOpState;
        internal UInt32 CurrentConfCrc;
        /// <summary>
        /// Each Version field comes from four reply bytes split by ConvertUInt32ToVersion, with the
        /// most significant byte as the major part.
        /// </summary>
        internal Version FirmwareVersion;
        internal byte FxmFbState;
        internal Version FileConfVer;
        internal Version EipStackVer;
        internal Version HiSupportedFileConfVer;
        internal Version HardwareRevision;
        internal Version EipInterfaceVersion;
    }

    /// <summary>
    /// Holds one session with the device's DTM object. Calls must run in this order: Initialize,
    /// then Connect, then any number of GetCurrentState and HeartBeat calls, then Disconnect.
    /// </summary>
    internal class CipDtmObject
    {
        #region Class Constants
        private const ushort Cip_Prm_DtmObjectClassCode = 0x0401;
        private const ushort Cip_Prm_DtmObjectInstance = 1;
        private const byte Cip_Prm_ServiceCode = 0x4F;

        private const byte Cip_Prm_Control = 0x00;

        /// <summary>
        /// Value written into the two-byte length field of each request. It equals the number of
        /// data bytes that follow: one zero byte for Connect and the four-byte ConnectionId for the
        /// other commands.
        /// </summary>
        private const UInt16 Cip_Prm_Connect_Length = 1;
        private const UInt16 Cip_Prm_Disconnect_Length = 4;
        private const UInt16 Cip_Prm_GetCurrentState_Length = 4;
        private const UInt16 Cip_Prm_HeartBeat_Length = 4;

        /// <summary>
        /// Minimum total size of each reply's TransactionData. Five bytes come before the declared
        /// length, since the status sits at index 5, so Connect needs 5 + 13 = 18 bytes and
        /// GetCurrentState needs 5 + 34 = 39.
        /// </summary>
        private const int Cip_Prm_Connect_ResponseDataLength = 18;
        private const int Cip_Prm_Disconnect_ResponseDataLength = 6;
        private const int Cip_Prm_GetCurrentState_ResponseDataLength = 39;
        private const int Cip_Prm_HeartBeat_ResponseDataLength = 6;

        /// <summary>
        /// Exact value the reply's length field must hold. It counts the status byte plus any
        /// payload, so a reply that carries only a status declares 1.
        /// </summary>
        private const UInt16 Cip_Prm_Connect_ResponseLength = 13;
        private const UInt16 Cip_Prm_Disconnect_ResponseLength = 1;
        private const UInt16 Cip_Prm_GetCurrentState_ResponseLength = 34;
        private const UInt16 Cip_Prm_HeartBeat_ResponseLength = 1;

        /// <summary>
        /// Byte offsets shared by every reply: service at 1, command at 2, a two-byte length at 3
        /// and 4, and status at 5. Index 0 is never read.
        /// </summary>
        private const int Cip_Prm_RequestResponse_ServiceIndex = 1;
        private const int Cip_Prm_RequestResponse_CommandIndex = 2;
        private const int Cip_Prm_RequestResponse_LengthIndex = 3;
        private const int Cip_Prm_RequestResponse_StatusIndex = 5;

        /// <summary>
        /// In a Connect reply the ConnectionId occupies bytes 6 to 9 and the polling frequency
        /// bytes 14 to 17, the last four bytes of the 18-byte minimum. Bytes 10 to 13 are not read.
        /// </summary>
        private const int Cip_Prm_Connect_ConnectionIdIndex = 6;
        private const int Cip_Prm_Connect_HeartBeatPollingFrequencyIndex = 14;

        /// <summary>
        /// Offsets step by four except FxmFbState, a single byte at 18, which shifts the later
        /// fields to 19, 23, 27, 31 and 35. The last field ends at index 38, the final byte of the
        /// 39-byte minimum.
        /// </summary>
        private const int Cip_Prm_StateResp_FxmOpState_Index = 6;
        private const int Cip_Prm_StateResp_CurrentConfCrc_Index = 10;
        private const int Cip_Prm_StateResp_FxmVersion_Index = 14;
        private const int Cip_Prm_StateResp_FxmFbState_Index = 18;
        private const int Cip_Prm_StateResp_FileConfVer_Index = 19;
        private const int Cip_Prm_StateResp_EipStackVer_Index = 23;
        private const int Cip_Prm_StateResp_HiSupportedFileConfVer_Index = 27;
        private const int Cip_Prm_StateResp_HardwareRevision_Index = 31;
        private const int Cip_Prm_StateResp_EipInterfaceVersion_Index = 35;
        #endregion Class Constants

        #region Class Fields
        /// <summary>
        /// Set by Initialize and used for every send. It stays null until then, which is why each
        /// public method first calls CheckIfInitialized.
        /// </summary>
        private CipCommunicationHandler _cipCommunicationHandler;
        /// <summary>
        /// Used only by GetNls to fetch the localized texts stored in LastErrorMessage.
        /// </summary>
        private ILanguageSupport _languageSupport;
        // DTM object class - DTM Instance 
        private readonly ObjectAddress _dtmObjectAddress =
            new ObjectAddress(new ObjectId(Cip_Prm_DtmObjectClassCode, Cip_Prm_DtmObjectInstance));      
        #endregion Class Fields

        #region Constructor
        /// <summary>
        /// Leaves the object uninitialized. Every public method except Initialize calls
        /// CheckIfInitialized, so Initialize must run before anything else.
        /// </summary>
        internal CipDtmObject()
        {
            IsInitialized = false;

            IsConnected = false;
            LastErrorMessage = "";

            ConnectionId = 0;
            HeartBeatPollingFrequency = 0;

            CurrentState = new DtmObjectCurrentState();
        }

        #endregion Constructor

        #region Class Public Properties
        /// <summary>
        /// If a DTM Object Instance is initialized.
        /// </summary>
        internal bool IsInitialized { get; private set; }

        /// <summary>
        /// If a DTM Object Instance is connected to the physical remote device.
        /// </summary>
        internal bool IsConnected { get; private set; }

        /// <summary>
        /// Last error message.
        /// </summary>
        internal string LastErrorMessage { get; private set; }

        /// <summary>
        /// Connection ID for communication.
        /// </summary>
        internal UInt32 ConnectionId { get; private set; }

        /// <summary>
        /// Polling frequency between two Heart-Beat messages.
        /// </summary>
        internal UInt32 HeartBeatPollingFrequency { get; private set; }

        /// <summary>
        /// Current states of DTM object.
        /// </summary>
        internal DtmObjectCurrentState CurrentState { get; private set; }

        #endregion Class Public Properties

        #region Class Public Methods
        /// <summary>
        /// Initialize a DTM Object instance.
        /// </summary>
        /// <param name="cipCommunicationHandler">Explicit CIP communication handler.</param>
        /// <param name="languageSupport">Language supporter for retrieving NLS text.</param>
        internal void Initialize(
            CipCommunicationHandler cipCommunicationHandler,
            ILanguageSupport languageSupport)
        {
            // Calling Initialize again replaces the handler and resets the session values below to
            // disconnected, without sending Disconnect to the device.
            _cipCommunicationHandler = cipCommunicationHandler;
            _languageSupport = languageSupport;

            IsConnected = false;
            LastErrorMessage = "";

            ConnectionId = 0;
            HeartBeatPollingFrequency = 0;

            CurrentState = new DtmObjectCurrentState();

            // Set last, so IsInitialized becomes true only once the handler and the reset state
            // are in place.
            IsInitialized = true;
        }

        /// <summary>
        /// Connect with physical remote device.
        /// </summary>
        /// <returns>true if connected successfully; false if failed.</returns>
        internal bool Connect()
        {
            // The check sits outside the try, so an uninitialized object throws FxmException to
            // the caller instead of returning false.
            CheckIfInitialized();

            // Clears the previous session first, so a failed Connect leaves IsConnected false and
            // ConnectionId 0 even after an earlier successful connect.
            IsConnected = false;
            LastErrorMessage = "";

            ConnectionId = 0;
            HeartBeatPollingFrequency = 0;

            try
            {
                CipTransactionRequest connectRequest = CreateConnectRequest();
                CipTransactionResponse connectResponse = _cipCommunicationHandler.SendExplicitMessage(connectRequest);
                // HandleConnectResponse catches its own validation errors and returns false, so
                // the catches below mostly see failures from building or sending the request.
                IsConnected = HandleConnectResponse(connectResponse);
            }
            catch (FxmException ex)
            {
                IsConnected = false;
                FxmExceptionHandler.LogException(ex);
            }
            catch (Exception ex)
            {
                IsConnected = false;
                FxmExceptionHandler.LogSystemException(ex);
            }

            return IsConnected;
        }

        /// <summary>
        /// Get current state from DTM Object.
        /// </summary>
        /// <returns>true if obtained current state successfully; false if failed.</returns>
        internal bool GetCurrentState()
        {
            // Both checks throw to the caller. Passing the connected check requires a successful
            // Connect with no successful Disconnect since.
            CheckIfInitialized();
            CheckIfConnected();

            LastErrorMessage = "";
            // Cleared before sending, so a failed call leaves the default state rather than stale
            // values from an earlier success.
            CurrentState = new DtmObjectCurrentState();

            bool result = false;

            try
            {
                CipTransactionRequest getCurrentStateRequest = CreateGetCurrentStateRequest();
                CipTransactionResponse getCurrentStateResponse = _cipCommunicationHandler.SendExplicitMessage(getCurrentStateRequest);
                result = HandleGetCurrentStateResponse(getCurrentStateResponse);
            }
            catch (FxmException ex)
            {
                FxmExceptionHandler.LogException(ex);
            }
            catch (Exception ex)
            {
                FxmExceptionHandler.LogSystemException(ex);
            }

            return result;
        }

        /// <summary>
        /// Sends one heart-beat carrying the current ConnectionId and returns true only when the
        /// reply passes every check with status OK. A failure does not change IsConnected, and this
        /// class does not schedule heart-beats itself; HeartBeatPollingFrequency is only stored.
        /// </summary>
        internal bool HeartBeat()
        {
            CheckIfInitialized();
            CheckIfConnected();

            LastErrorMessage = "";

            bool result = false;

            try
            {
                CipTransactionRequest heartBeatRequest = CreateHeartBeatRequest();
                CipTransactionResponse heartBeatResponse = _cipCommunicationHandler.SendExplicitMessage(heartBeatRequest);
                result = HandleHeartBeatResponse(heartBeatResponse);
            }
            catch (FxmException ex)
            {
                FxmExceptionHandler.LogException(ex);
            }
            catch (Exception ex)
            {
                FxmExceptionHandler.LogSystemException(ex);
            }

            return result;
        }

        /// <summary>
        /// Disconnect with physical remote device.
        /// </summary>
        /// <returns>true if disconnected successfully; false if failed.</returns>
        internal bool Disconnect()
        {
            CheckIfInitialized();

            LastErrorMessage = "";

            // If already disconnected, the method reports success without sending any message, so
            // calling it again after a successful Disconnect returns true.
            if (!IsConnected)
            {
                return true;
            }

            bool isDisconnected = false;

            try
            {
                CipTransactionRequest disconnectRequest = CreateDisconnectRequest();
                CipTransactionResponse disconnectResponse = _cipCommunicationHandler.SendExplicitMessage(disconnectRequest);
                isDisconnected = HandleDisconnectResponse(disconnectResponse);
                // Only a reply that passes validation clears IsConnected. If sending throws,
                // IsConnected stays true and the method returns false, so the caller can try
                // again. ConnectionId and HeartBeatPollingFrequency keep their values here; only
                // Connect and Initialize clear them.
                IsConnected = !isDisconnected;
            }
            catch (FxmException ex)
            {
                FxmExceptionHandler.LogException(ex);
            }
            catch (Exception ex)
            {
                FxmExceptionHandler.LogSystemException(ex);
            }

            return isDisconnected;
        }
        
        #endregion Class Public Methods

        #region Class Private Methods
        /// <summary>
        /// Throws rather than returning a flag, so each public method stops before touching the
        /// null handler.
        /// </summary>
        private void CheckIfInitialized()
        {
            if (!IsInitialized)
            {
                throw new FxmException("CipDtmObject instance has NOT been initialized yet!");
            }                
        }

        private void CheckIfConnected()
        {
            if (!IsConnected)
            {
                throw new FxmException("The connection to device's DTM Object has NOT been established yet!");
            }
        }

        /// <summary>
        /// Returns the localized text for the key. Callers that pass it to String.Format supply
        /// their arguments in a fixed order, so the text's placeholders must follow that order.
        /// </summary>
        private string GetNls(string nlsKey)
        {
            return _languageSupport.GetNlsString(nlsKey);
        }

        private CipTransactionRequest CreateConnectRequest()
        {
            // Each request gets a new GUID string as its command key, so no two transactions share
            // a key. All four requests use the same service code and object address, and only
            // TransactionData differs.
            string connectCommandKey = Guid.NewGuid().ToString();

            CipTransactionRequest connectRequest =
                new CipTransactionRequest(connectCommandKey, Cip_Prm_ServiceCode, _dtmObjectAddress)
                {
                    TransactionData = CreateConnectRequestData()
                };

            return connectRequest;
        }

        private CipTransactionRequest CreateDisconnectRequest()
        {
            string disconnectCommandKey = Guid.NewGuid().ToString();

            CipTransactionRequest disconnectRequest =
                new CipTransactionRequest(disconnectCommandKey, Cip_Prm_ServiceCode, _dtmObjectAddress)
                {
                    TransactionData = CreateDisconnectRequestData()
                };

            return disconnectRequest;
        }

        private CipTransactionRequest CreateGetCurrentStateRequest()
        {
            string getCurrentStateCommandKey = Guid.NewGuid().ToString();

            CipTransactionRequest getCurrentStateRequest =
                new CipTransactionRequest(getCurrentStateCommandKey, Cip_Prm_ServiceCode, _dtmObjectAddress)
                {
                    TransactionData = CreateGetCurrentStateRequestData()
                };

            return getCurrentStateRequest;
        }

        private CipTransactionRequest CreateHeartBeatRequest()
        {
            string heartBeatCommandKey = Guid.NewGuid().ToString();

            CipTransactionRequest heartBeatRequest =
                new CipTransactionRequest(heartBeatCommandKey, Cip_Prm_ServiceCode, _dtmObjectAddress)
                {
                    TransactionData = CreateHeartBeatRequestData()
                };

            return heartBeatRequest;
        }

        /// <summary>
        /// Connect sends a single zero data byte, matching Cip_Prm_Connect_Length of 1, because no
        /// ConnectionId exists before the connection is made.
        /// </summary>
        private byte[] CreateConnectRequestData()
        {
            List<byte> parameterData = new List<byte>();
            parameterData.Add(0); // Data: "0"

            
            // Control         : 0x00 : control byte (PC -> message canal)
            // Service         : 0x02 : service DTM-PLC 
            // cmd             : 0x01 : cmd value = connect DTM-PLC requester
            // Length          : 0x01 : Length of the next data bytes (bytes to be transmited)
            // data            : 0x00

            return BuildTransactionRequestData(Cip_Prm_Control, (byte)DtmObjectSupportedService.Service_DTM_PLC, (byte)DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Connect, Cip_Prm_Connect_Length, parameterData);
        }


        private byte[] CreateDisconnectRequestData()
        {
            // Uses the ConnectionId stored by the last successful Connect. BitOperations decides
            // the byte order of the four bytes, which match Cip_Prm_Disconnect_Length.
            byte[] connectionId = BitOperations.FromUInt32(this.ConnectionId);

            // Control         : 0x00 : control byte (PC -> message canal)
            // Service         : 0x02 : service DTM-PLC 
            // cmd             : 0x09 : cmd value = Disconnect DTM-PLC 
            // Length          : 0x04 : Length of the next data bytes (bytes to be transmited)
            // Connection ID   : 32 bits unsigned value Connection ID

            return BuildTransactionRequestData(Cip_Prm_Control, (byte)DtmObjectSupportedService.Service_DTM_PLC, (byte)DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Disconnect, Cip_Prm_Disconnect_Length, connectionId);
        }


        private byte[] CreateGetCurrentStateRequestData()
        {
            // Same layout as Disconnect: the four ConnectionId bytes are the whole payload, with
            // command 0x02 in place of 0x09.
            byte[] connectionId = BitOperations.FromUInt32(this.ConnectionId);

            // Control         : 0x00 : control byte (PC -> message canal)
            // Service         : 0x02 : service DTM-PLC 
            // cmd             : 0x02 : cmd value = GetCurrentState 
            // Length          : 0x04 : Length of the next data bytes (bytes to be transmited)
            // Connection ID   : 32 bits unsigned value Connection ID

            return BuildTransactionRequestData(Cip_Prm_Control, (byte)DtmObjectSupportedService.Service_DTM_PLC, (byte)DtmObjectSupportedDtmPlcCommand.Cmd_PRM_GetCurrentState, Cip_Prm_GetCurrentState_Length, connectionId);
            
        }

        private byte[] CreateHeartBeatRequestData()
        {
            // Same layout again with command 0x03. A heart-beat frame is 3 + 2 + 4 = 9 bytes.
            byte[] connectionId = BitOperations.FromUInt32(this.ConnectionId);

            // Control         : 0x00 : control byte (PC -> message canal)
            // Service         : 0x02 : service DTM-PLC 
            // cmd             : 0x03 : cmd value = Heart-beat 
            // Length          : 0x04 : Length of the next data bytes (bytes to be transmited)
            // Connection ID   : 32 bits unsigned value Connection ID

            return BuildTransactionRequestData(Cip_Prm_Control, (byte)DtmObjectSupportedService.Service_DTM_PLC, (byte)DtmObjectSupportedDtmPlcCommand.Cmd_PRM_HeartBeat, Cip_Prm_HeartBeat_Length, connectionId);

        }

        /// <summary>
        /// Lays out control, service and command as single bytes, then the length as two bytes from
        /// BitOperations.FromUInt16, then the data. The length argument is written as given and
        /// never compared with the number of data bytes, so each caller passes a constant that
        /// matches its data.
        /// </summary>
        private byte[] BuildTransactionRequestData(byte control, byte service, byte command, UInt16 length, IEnumerable<byte> data)
        {
            List<byte> requestData = new List<byte>();
            try
            {
                requestData.Add(control);
                requestData.Add(service);
                requestData.Add(command);
                requestData.AddRange(BitOperations.FromUInt16(length));
                requestData.AddRange(data);
            }
            catch (Exception ex)
            {
                // Any failure here, such as a null data sequence passed to AddRange, is wrapped in
                // FxmException, so callers see one exception type.
                throw new FxmException("Failed to build transaction request data for PRM command!", ex);
            }
            return requestData.ToArray();
        }

        /// <summary>
        /// Runs the checks in a fixed order. The minimum size check comes first so the index reads
        /// that follow cannot run past the array; service, command, length field and status follow.
        /// A failed check sets LastErrorMessage and throws, the exception is logged here, and the
        /// method returns false.
        /// </summary>
        private bool HandleConnectResponse(CipTransactionResponse response)
        {
            bool connectResult = false;

            try
            {
                byte[] responseData = response.TransactionData;                
                CheckResponseTransactionDataLength(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Connect,
                    Cip_Prm_Connect_ResponseDataLength);

                CheckResponseService(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Connect,
                    DtmObjectSupportedService.Service_DTM_PLC);
                CheckResponseCommand(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Connect);
                CheckResponseLength(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Connect,
                    Cip_Prm_Connect_ResponseLength);

                // Connect uses its own status check, which maps four known failure codes to
                // specific messages instead of the generic status text.
                CheckConnectResponseStatus(responseData);

                // Read only after every check has passed, so a rejected reply never changes
                // ConnectionId or the polling frequency.
                ConnectionId = GetConnectionId(responseData);
                HeartBeatPollingFrequency = GetHeartBeatPollingFrequency(responseData);

                connectResult = true; 
            }
            catch (FxmException ex)
            {
                FxmExceptionHandler.LogException(ex);
            }
            catch (Exception ex)
            {
                FxmExceptionHandler.LogSystemException(ex);
            }

            return connectResult;
        }

        /// <summary>
        /// Same validation sequence as Connect, for a reply that carries only a status byte (length
        /// 1, six bytes in total).
        /// </summary>
        private bool HandleDisconnectResponse(CipTransactionResponse response)
        {
            bool disconnectResult = false;

            try
            {
                byte[] responseData = response.TransactionData;
                CheckResponseTransactionDataLength(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Disconnect,
                    Cip_Prm_Disconnect_ResponseDataLength);

                CheckResponseService(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Disconnect,
                    DtmObjectSupportedService.Service_DTM_PLC);
                CheckResponseCommand(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Disconnect);
                CheckResponseLength(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Disconnect,
                    Cip_Prm_Disconnect_ResponseLength);

                CheckResponseStatus(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_Disconnect);

                disconnectResult = true;
            }
            catch (FxmException ex)
            {
                FxmExceptionHandler.LogException(ex);
            }
            catch (Exception ex)
            {
                FxmExceptionHandler.LogSystemException(ex);
            }

            return disconnectResult;
        }

        /// <summary>
        /// The declared length of 34 covers the status byte plus 33 payload bytes, indices 6 to 38,
        /// which GetDtmObjectCurrentState parses.
        /// </summary>
        private bool HandleGetCurrentStateResponse(CipTransactionResponse response)
        {
            bool getCurrentStateResult = false;

            try
            {
                byte[] responseData = response.TransactionData;
                CheckResponseTransactionDataLength(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_GetCurrentState,
                    Cip_Prm_GetCurrentState_ResponseDataLength);

                CheckResponseService(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_GetCurrentState,
                    DtmObjectSupportedService.Service_DTM_PLC);
                CheckResponseCommand(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_GetCurrentState);
                CheckResponseLength(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_GetCurrentState,
                    Cip_Prm_GetCurrentState_ResponseLength);

                CheckResponseStatus(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_GetCurrentState);

                // Assigned only after the status check passes. On any failure, CurrentState keeps
                // the default set by GetCurrentState.
                CurrentState = GetDtmObjectCurrentState(responseData);

                getCurrentStateResult = true;
            }
            catch (FxmException ex)
            {
                FxmExceptionHandler.LogException(ex);
            }
            catch (Exception ex)
            {
                FxmExceptionHandler.LogSystemException(ex);
            }

            return getCurrentStateResult;
        }


        /// <summary>
        /// Same checks as Disconnect; a status-only reply of six bytes with OK status counts as a
        /// successful heart-beat.
        /// </summary>
        private bool HandleHeartBeatResponse(CipTransactionResponse response)
        {
            bool heartBeatResult = false;

            try
            {
                byte[] responseData = response.TransactionData;
                CheckResponseTransactionDataLength(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_HeartBeat,
                    Cip_Prm_HeartBeat_ResponseDataLength);

                CheckResponseService(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_HeartBeat,
                    DtmObjectSupportedService.Service_DTM_PLC);
                CheckResponseCommand(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_HeartBeat);
                CheckResponseLength(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_HeartBeat,
                    Cip_Prm_HeartBeat_ResponseLength);

                CheckResponseStatus(
                    responseData,
                    DtmObjectSupportedDtmPlcCommand.Cmd_PRM_HeartBeat);
                heartBeatResult = true;
            }
            catch (FxmException ex)
            {
                FxmExceptionHandler.LogException(ex);
            }
            catch (Exception ex)
            {
                FxmExceptionHandler.LogSystemException(ex);
            }

            return heartBeatResult;
        }
        
        /// <summary>
        /// Only a minimum size is enforced, so a longer array passes and its trailing bytes are
        /// ignored. A null array throws NullReferenceException here; the Handle methods log it as a
        /// system exception and leave LastErrorMessage empty.
        /// </summary>
        private void CheckResponseTransactionDataLength(byte[] responseData, DtmObjectSupportedDtmPlcCommand dtmObjectCommand, int expectedResponseDataLength)
        {
            if (responseData.Length < expectedResponseDataLength)
            {
                LastErrorMessage = String.Format(
                    CultureInfo.InvariantCulture,
                    GetNls("DTM_OBJECT_COMMAND_RESPONSE_INVALID_TRANSACTION_DATA_LENGTH"),
                    dtmObjectCommand, expectedResponseDataLength, responseData.Length);

                throw new FxmException(LastErrorMessage);
            }
        }

        private void CheckResponseService(byte[] responseData, DtmObjectSupportedDtmPlcCommand dtmObjectCommand, DtmObjectSupportedService expectedService)
        {
            // The received byte is cast to the enum without a range check, so an unlisted value
            // reaches the message as its number.
            DtmObjectSupportedService receivedService = GetServiceFromResponse(responseData);

            if (receivedService != expectedService)
            {
                LastErrorMessage = String.Format(
                    CultureInfo.InvariantCulture,
                    GetNls("DTM_OBJECT_COMMAND_RESPONSE_INVALID_SERVICE"),
                    dtmObjectCommand,
                    expectedService.ToString(),
                    (byte)expectedService,
                    receivedService.ToString(),
                    (byte)receivedService);

                throw new FxmException(LastErrorMessage);
            }
        }

        private void CheckResponseCommand(byte[] responseData, DtmObjectSupportedDtmPlcCommand dtmObjectCommand)
        {
            // A reply's command code is the request code plus 128. For example, GetCurrentState
            // 0x02 must come back as 130 (0x82), and Disconnect 0x09 as 137.
            int responseCommandCode = 128 + (byte)dtmObjectCommand;
            byte receivedCommandCode = GetCommandFromResponse(responseData);

            if (receivedCommandCode != responseCommandCode)
            {
                LastErrorMessage = String.Format(
                    CultureInfo.InvariantCulture,
                    GetNls("DTM_OBJECT_COMMAND_RESPONSE_INVALID_COMMAND"),
                    dtmObjectCommand,
                    responseCommandCode,
                    receivedCommandCode);

                throw new FxmException(LastErrorMessage);
            }
        }

        private void CheckResponseLength(byte[] responseData, DtmObjectSupportedDtmPlcCommand dtmObjectCommand, UInt16 expectedLength)
        {
            // The declared length must match exactly, unlike the array size check. For example, a
            // Disconnect reply must declare 1, and one declaring 2 is rejected.
            UInt16 receivedLength = GetLengthFromResponse(responseData);

            if (receivedLength != expectedLength)
            {
                LastErrorMessage = String.Format(
                    CultureInfo.InvariantCulture,
                    GetNls("DTM_OBJECT_COMMAND_RESPONSE_INVALID_LENGTH"),
                    dtmObjectCommand,
                    expectedLength,
                    receivedLength);

                throw new FxmException(LastErrorMessage);
            }
        }

        private void CheckConnectResponseStatus(byte[] responseData)
        {
            DtmObjectResponseStatus receivedStatus = GetStatusFromResponse(responseData);

            // OK returns at once. Any other status picks a message below and always ends in the
            // throw after the switch.
            if (receivedStatus == DtmObjectResponseStatus.Cmd_PRM_Return_OK)
            {
                return;
            }
            switch (receivedStatus)
            {
                case DtmObjectResponseStatus.Cmd_PRM_Master_Already_present:
                    LastErrorMessage = GetNls("DTM_OBJECT_CONNECT_RESPONSE_Cmd_PRM_Master_Already_present");
                    break;

                case DtmObjectResponseStatus.Cmd_PRM_Reboot_required:
                    LastErrorMessage = GetNls("DTM_OBJECT_CONNECT_RESPONSE_Cmd_PRM_Reboot_required");
                    break;

                case DtmObjectResponseStatus.Cmd_PRM_Exceed_MAX_number_DTM:
                    LastErrorMessage = GetNls("DTM_OBJECT_CCONNECT_RESPONSE_Cmd_PRM_Exceed_MAX_number_DTM");
                    break;

                case DtmObjectResponseStatus.Cmd_PRM_Bad_Size:
                    LastErrorMessage = GetNls("DTM_OBJECT_CONNECT_RESPONSE_Cmd_PRM_Bad_Size");
                    break;

                // Statuses with no Connect-specific text, including values not listed in the enum,
                // all share one generic message.
                default:
                    LastErrorMessage = GetNls("DTM_OBJECT_CONNECT_RESPONSE_Unknown_Error");
                    break;
            }

            throw new FxmException(LastErrorMessage);
        }


        private void CheckResponseStatus(byte[] responseData, DtmObjectSupportedDtmPlcCommand dtmObjectCommand)
        {
            // Used by every command except Connect. A non-OK status is reported with both its enum
            // name and its numeric value.
            DtmObjectResponseStatus receivedStatus = GetStatusFromResponse(responseData);

            if (receivedStatus != DtmObjectResponseStatus.Cmd_PRM_Return_OK)
            {
                LastErrorMessage = String.Format(
                    CultureInfo.InvariantCulture,
                    GetNls("DTM_OBJECT_COMMAND_RESPONSE_INVALID_STATUS"),
                    dtmObjectCommand,
                    receivedStatus,
                    (byte)receivedStatus);

                throw new FxmException(LastErrorMessage);
            }
        }

        private UInt32 GetConnectionId(byte[] responseData)
        {
            // Reads the four bytes at index 6, and BitOperations.ToUInt32 decides their byte
            // order. The earlier size check guarantees these bytes exist.
            return BitOperations.ToUInt32(responseData, Cip_Prm_Connect_ConnectionIdIndex);        
        }

        private UInt32 GetHeartBeatPollingFrequency(byte[] responseData)
        {
            // Reads bytes 14 to 17, the last four bytes of the 18-byte minimum Connect reply.
            return BitOperations.ToUInt32(responseData, Cip_Prm_Connect_HeartBeatPollingFrequencyIndex);
        }

        private DtmObjectSupportedService GetServiceFromResponse(byte[] responseData)
        {
            // Plain cast with no validation. CheckResponseService compares the result with the
            // expected service.
            return (DtmObjectSupportedService)responseData[Cip_Prm_RequestResponse_ServiceIndex];
        }

        private byte GetCommandFromResponse(byte[] responseData)
        {
            return responseData[Cip_Prm_RequestResponse_CommandIndex];
        }

        private UInt16 GetLengthFromResponse(byte[] responseData)
        {
            // Two bytes at indices 3 and 4, decoded by BitOperations.ToUInt16. This is the same
            // two-byte form that BuildTransactionRequestData writes with FromUInt16.
            return BitOperations.ToUInt16(responseData, Cip_Prm_RequestResponse_LengthIndex);
        }

        private DtmObjectResponseStatus GetStatusFromResponse(byte[] responseData)
        {
            // Single byte at index 5, cast without a range check. Only the comparison against
            // Cmd_PRM_Return_OK decides success.
            return (DtmObjectResponseStatus)responseData[Cip_Prm_RequestResponse_StatusIndex];
        }

        /// <summary>
        /// Reads each field at its fixed offset. The length checks already run guarantee that index
        /// 38, the end of the last field, exists.
        /// </summary>
        private DtmObjectCurrentState GetDtmObjectCurrentState(byte[] responseData)
        {
            DtmObjectCurrentState state = new DtmObjectCurrentState();
            state.FxmOpState = BitOperations.ToUInt32(responseData, Cip_Prm_StateResp_FxmOpState_Index);
            state.CurrentConfCrc = BitOperations.ToUInt32(responseData, Cip_Prm_StateResp_CurrentConfCrc_Index);
            state.FirmwareVersion = ConvertUInt32ToVersion(BitOperations.ToUInt32(responseData, Cip_Prm_StateResp_FxmVersion_Index));
            state.FxmFbState = responseData[Cip_Prm_StateResp_FxmFbState_Index];
            state.FileConfVer = ConvertUInt32ToVersion(BitOperations.ToUInt32(responseData, Cip_Prm_StateResp_FileConfVer_Index));
            state.EipStackVer = ConvertUInt32ToVersion(BitOperations.ToUInt32(responseData, Cip_Prm_StateResp_EipStackVer_Index));
            state.HiSupportedFileConfVer = ConvertUInt32ToVersion(BitOperations.ToUInt32(responseData, Cip_Prm_StateResp_HiSupportedFileConfVer_Index));
            state.HardwareRevision = ConvertUInt32ToVersion(BitOperations.ToUInt32(responseData, Cip_Prm_StateResp_HardwareRevision_Index));
            state.EipInterfaceVersion = ConvertUInt32ToVersion(BitOperations.ToUInt32(responseData, Cip_Prm_StateResp_EipInterfaceVersion_Index));
            return state;
        }

        /// <summary>
        /// Splits the value into four bytes, most significant first, so 0x01020304 becomes 1.2.3.4.
        /// Each part lies between 0 and 255, so the Version constructor never receives a negative
        /// component.
        /// </summary>
        private Version ConvertUInt32ToVersion(UInt32 versionValue)
        {
            return new Version(
                (byte)((versionValue >> 24) & 0xFF),
                (byte)((versionValue >> 16) & 0xFF),
                (byte)((versionValue >> 8) & 0xFF),
                (byte)((versionValue >> 0) & 0xFF));
        }

        #endregion Class Private Methods
    }
}
