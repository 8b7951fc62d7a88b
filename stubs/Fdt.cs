// Stand-in for the FDT communication library (Fdt.*): the list, transaction, address, device and
// channel types that the module uses, with only the members it calls.
using System.Collections.Generic;
using System.Net;
using Fdt.Cip;
using Fdt.Communication.Cip;
using Fdt.Dtm.Cip;
using Fdt.Dtm.Cip.EtherNetIP;

namespace Fdt
{
    /// <summary>A list.</summary>
    public class FdtList<T> : List<T>
    {
    }
}

namespace Fdt.Communication
{
    /// <summary>Base of a request, identified by its transaction key.</summary>
    public abstract class TransactionRequest
    {
        protected TransactionRequest(string transactionKey)
        {
            TransactionKey = transactionKey;
        }

        public string TransactionKey { get; }
    }

    /// <summary>Base of a response, carrying the key of its request.</summary>
    public abstract class TransactionResponse
    {
        protected TransactionResponse(string transactionKey)
        {
            TransactionKey = transactionKey;
        }

        public string TransactionKey { get; }
    }
}

namespace Fdt.Communication.Cip
{
    /// <summary>A CIP explicit message request: service code, object address and request data.</summary>
    public class CipTransactionRequest : Communication.TransactionRequest
    {
        public CipTransactionRequest(string transactionKey, byte serviceCode, ObjectAddress address)
            : base(transactionKey)
        {
            ServiceCode = serviceCode;
            Address = address;
        }

        public byte ServiceCode { get; }

        public ObjectAddress Address { get; }

        public byte[] TransactionData { get; set; }
    }

    /// <summary>A CIP explicit message response: general status (0 is success) and response data.</summary>
    public class CipTransactionResponse : Communication.TransactionResponse
    {
        public CipTransactionResponse(string transactionKey, byte generalStatus, byte[] transactionData)
            : base(transactionKey)
        {
            GeneralStatus = generalStatus;
            TransactionData = transactionData;
        }

        public byte GeneralStatus { get; }

        public byte[] TransactionData { get; }
    }
}

namespace Fdt.Cip
{
    /// <summary>Class and instance of a CIP object.</summary>
    public class ObjectId
    {
        public ObjectId(ushort classId, ushort instanceId)
        {
            ClassId = classId;
            InstanceId = instanceId;
        }

        public ushort ClassId { get; }

        public ushort InstanceId { get; }
    }

    /// <summary>Address of a CIP object, and of one of its attributes where one is given.</summary>
    public class ObjectAddress
    {
        public ObjectAddress(ObjectId objectId, ushort attributeId = 0)
        {
            ObjectId = objectId;
            AttributeId = attributeId;
        }

        public ObjectId ObjectId { get; }

        public ushort AttributeId { get; }
    }
}

namespace Fdt.Dtm.Cip
{
    /// <summary>What a device scan found of a device.</summary>
    public abstract class DeviceScanInfo
    {
    }

    /// <summary>Network address of a target device.</summary>
    public class TargetAddress
    {
        public TargetAddress(EtherNetIPNodeAddress nodeAddress)
        {
            NodeAddress = nodeAddress;
        }

        public EtherNetIPNodeAddress NodeAddress { get; }
    }

    /// <summary>A device to connect to; the stand-in channel needs only its address.</summary>
    public class CipDevice
    {
        public CipDevice(DeviceScanInfo scanInfo, TargetAddress targetAddress)
        {
            TargetAddress = targetAddress;
        }

        public TargetAddress TargetAddress { get; }
    }
}

namespace Fdt.Dtm.Cip.EtherNetIP
{
    /// <summary>IP address of an EtherNet/IP node; an invalid address throws FormatException.</summary>
    public class EtherNetIPNodeAddress
    {
        public EtherNetIPNodeAddress(string ipAddress)
        {
            Address = IPAddress.Parse(ipAddress);
        }

        public IPAddress Address { get; }
    }

    /// <summary>Scan information of an EtherNet/IP device; the stand-in channel needs none of it.</summary>
    public class EtherNetIPDeviceScanInfo : DeviceScanInfo
    {
        public EtherNetIPDeviceScanInfo(EtherNetIPNodeAddress nodeAddress, ushort vendorId, ushort deviceType,
            ushort productCode, string productName, byte majorRevision, byte minorRevision)
        {
        }
    }
}

namespace Fdt.Dtm.Network.Cip
{
    /// <summary>How a device is reached.</summary>
    public enum CipNetworkType
    {
        CIPDirectConnection
    }

    /// <summary>Synchronous access to a CIP device: connect, exchange explicit messages, disconnect.</summary>
    public interface ICipAccessSynchron
    {
        void Connect(CipNetworkType networkType, CipDevice device);

        void Disconnect();

        bool IsConnected();

        CipTransactionResponse DataExchange(CipTransactionRequest request);

        void Abort();

        void SetTimeouts(uint connectTimeout, uint disconnectTimeout, uint transactionTimeout);
    }
}
