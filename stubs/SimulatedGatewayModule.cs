// Stand-in for the device: a simulated gateway module at an IP address, reached in this process by
// SimulatedCipChannel (nothing goes on a network). It answers Get_Attributes_All of its identity
// object, the DTM object's command frames (service 0x4F) and Get/Set_Attribute_Single of the
// attributes it is given. Its identity and firmware are those that src/DtmConfig.xml expects.
// Like a real module, it drops a DTM session whose heartbeats stop (five periods unheard).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Text;
using Fdt.Communication.Cip;
using Schneider.CIPLibrary.Communication.Cip.Util;

namespace Stubs
{
    /// <summary>A simulated gateway module; creating it puts it at its address.</summary>
    public class SimulatedGatewayModule
    {
        private const byte GetAttributesAll = 0x01;
        private const byte GetAttributeSingle = 0x0E;
        private const byte SetAttributeSingle = 0x10;
        private const byte DtmObjectService = 0x4F;
        private const ushort DtmObjectClass = 0x0401;

        // General status codes of CIP.
        private const byte ServiceNotSupported = 0x08;
        private const byte NotEnoughData = 0x13;
        private const byte AttributeNotSupported = 0x14;
        private const byte TooMuchData = 0x15;

        // DTM object commands and statuses.
        private const byte Connect = 0x01;
        private const byte GetCurrentState = 0x02;
        private const byte HeartBeat = 0x03;
        private const byte Disconnect = 0x09;
        private const byte StatusOk = 0;
        private const byte MasterAlreadyPresent = 4;
        private const byte BadConnectionId = 5;
        private const byte UnexpectedError = 17;

        private static readonly ConcurrentDictionary<IPAddress, SimulatedGatewayModule> Modules =
            new ConcurrentDictionary<IPAddress, SimulatedGatewayModule>();

        private readonly IPAddress _address;
        private readonly byte[] _configuration;
        private readonly Dictionary<(ushort, ushort, ushort), byte[]> _attributes =
            new Dictionary<(ushort, ushort, ushort), byte[]>();
        private uint _lastConnectionId;
        private uint _connectionId;
        private long _lastHeardTicks;

        /// <summary>Puts a module holding the given configuration at the IP address.</summary>
        public SimulatedGatewayModule(string ipAddress, byte[] configuration)
        {
            _address = IPAddress.Parse(ipAddress);
            _configuration = configuration;
            Modules[_address] = this;
        }

        public ushort VendorId { get; } = 1000;

        public ushort DeviceType { get; } = 12;

        public ushort ProductCode { get; } = 42;

        public byte MajorRevision { get; } = 1;

        public byte MinorRevision { get; } = 2;

        public uint SerialNumber { get; } = 0x00C0FFEE;

        public string ProductName { get; } = "Gateway Module";

        public Version FirmwareVersion { get; } = new Version(2, 1, 0, 5);

        /// <summary>Seconds between two heartbeats, given in the connect answer.</summary>
        public uint HeartBeatPollingFrequency { get; } = 1;

        /// <summary>Whether a DTM session is open.</summary>
        public bool HasOpenSession
        {
            get { lock (_attributes) { this.DropExpiredSession(); return _connectionId != 0; } }
        }

        /// <summary>Adds an attribute, or sets its value.</summary>
        public void SetAttribute(ushort classId, ushort instanceId, ushort attributeId, byte[] value)
        {
            lock (_attributes) { _attributes[(classId, instanceId, attributeId)] = value; }
        }

        public byte[] GetAttribute(ushort classId, ushort instanceId, ushort attributeId)
        {
            lock (_attributes) { return _attributes[(classId, instanceId, attributeId)]; }
        }

        /// <summary>Switches the module off or takes it from the network: nothing answers at its address.</summary>
        public void Remove()
        {
            Modules.TryRemove(new KeyValuePair<IPAddress, SimulatedGatewayModule>(_address, this));
        }

        /// <summary>The module at an address; null where none answers.</summary>
        internal static SimulatedGatewayModule At(IPAddress address)
        {
            return Modules.TryGetValue(address, out SimulatedGatewayModule module) ? module : null;
        }

        internal CipTransactionResponse Answer(CipTransactionRequest request)
        {
            ushort classId = request.Address.ObjectId.ClassId;
            ushort instanceId = request.Address.ObjectId.InstanceId;
            byte status = 0;
            byte[] data = Array.Empty<byte>();
            lock (_attributes)
            {
                if (classId == 1 && instanceId == 1 && request.ServiceCode == GetAttributesAll)
                {
                    data = this.GetIdentity();
                }
                else if (classId == DtmObjectClass && instanceId == 1 && request.ServiceCode == DtmObjectService)
                {
                    data = this.AnswerDtmObject(request.TransactionData);
                }
                else if (request.ServiceCode == GetAttributeSingle || request.ServiceCode == SetAttributeSingle)
                {
                    (ushort, ushort, ushort) key = (classId, instanceId, request.Address.AttributeId);
                    int given = request.TransactionData?.Length ?? 0;
                    if (!_attributes.TryGetValue(key, out byte[] value))
                    {
                        status = AttributeNotSupported;
                    }
                    else if (request.ServiceCode == GetAttributeSingle)
                    {
                        data = value;
                    }
                    else if (given != value.Length)
                    {
                        status = given < value.Length ? NotEnoughData : TooMuchData;
                    }
                    else
                    {
                        _attributes[key] = request.TransactionData;
                    }
                }
                else
                {
                    status = ServiceNotSupported;
                }
            }
            return new CipTransactionResponse(request.TransactionKey, status, data);
        }

        /// <summary>Vendor, device type, product code, revision, status, serial and name, packed.</summary>
        private byte[] GetIdentity()
        {
            byte[] name = Encoding.ASCII.GetBytes(ProductName);
            return BitOperations.FromUInt16(VendorId)
                .Concat(BitOperations.FromUInt16(DeviceType))
                .Concat(BitOperations.FromUInt16(ProductCode))
                .Concat(new[] { MajorRevision, MinorRevision })
                .Concat(BitOperations.FromUInt16(0))
                .Concat(BitOperations.FromUInt32(SerialNumber))
                .Concat(new[] { (byte)name.Length }).Concat(name).ToArray();
        }

        /// <summary>Request: control, service, command, length (2 bytes), data (the connection ID).</summary>
        private byte[] AnswerDtmObject(byte[] request)
        {
            byte command = request[2];
            this.DropExpiredSession();
            if (command == Connect)
            {
                if (_connectionId != 0)
                {
                    return Frame(command, MasterAlreadyPresent);
                }
                _connectionId = ++_lastConnectionId;
                _lastHeardTicks = Environment.TickCount64;
                return Frame(command, StatusOk, BitOperations.FromUInt32(_connectionId), new byte[4],
                    BitOperations.FromUInt32(HeartBeatPollingFrequency));
            }
            if (_connectionId == 0 || request.Length < 9 || BitOperations.ToUInt32(request, 5) != _connectionId)
            {
                return Frame(command, BadConnectionId);
            }
            _lastHeardTicks = Environment.TickCount64;
            switch (command)
            {
                case GetCurrentState:
                    Version version = new Version(1, 0, 0, 0);
                    return Frame(command, StatusOk,
                        BitOperations.FromUInt32(1), // operating state
                        BitOperations.FromUInt32(Crc32.HashToUInt32(_configuration)),
                        PackVersion(FirmwareVersion),
                        new byte[] { 0 }, // fieldbus state
                        PackVersion(version), PackVersion(version), PackVersion(version), PackVersion(version),
                        PackVersion(version));
                case HeartBeat:
                    return Frame(command, StatusOk);
                case Disconnect:
                    _connectionId = 0;
                    return Frame(command, StatusOk);
                default:
                    return Frame(command, UnexpectedError);
            }
        }

        /// <summary>Closes the open session when it has not been heard from for five heartbeat periods.</summary>
        private void DropExpiredSession()
        {
            if (_connectionId != 0 && Environment.TickCount64 - _lastHeardTicks > 5000 * HeartBeatPollingFrequency)
            {
                _connectionId = 0;
            }
        }

        /// <summary>The version packed most significant byte first: 2.1.0.5 is 0x02010005.</summary>
        private static byte[] PackVersion(Version version)
        {
            return BitOperations.FromUInt32(
                (uint)(version.Major << 24 | version.Minor << 16 | version.Build << 8 | version.Revision));
        }

        /// <summary>
        /// Answer: control, service, command | 0x80, length (2 bytes, from the status on), status, data.
        /// A refusal has the size of the command's answer too, its data zeros.
        /// </summary>
        private static byte[] Frame(byte command, byte status, params byte[][] data)
        {
            int size = command == Connect ? 12 : command == GetCurrentState ? 33 : 0;
            byte[] body = data.SelectMany(part => part).Concat(new byte[size]).Take(size).ToArray();
            return new byte[] { 0x00, 0x02, (byte)(command | 0x80) }
                .Concat(BitOperations.FromUInt16((ushort)(1 + body.Length)))
                .Concat(new[] { status }).Concat(body).ToArray();
        }
    }
}
