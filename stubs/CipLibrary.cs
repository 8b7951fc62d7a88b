// Stand-in for the CIP library (Schneider.CIPLibrary.Communication.Cip.*): byte order helpers, the
// attribute model that decodes packed answers, and the Get_Attributes_All transaction builder, with
// only the members that the module calls.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Fdt.Cip;
using Fdt.Communication.Cip;
using Schneider.CIPLibrary.Communication.Cip.CipModeling;
using Schneider.CIPLibrary.Communication.Cip.Util;

namespace Schneider.CIPLibrary.Communication.Cip.Util
{
    /// <summary>Converts between integers and bytes in CIP's little-endian order.</summary>
    public static class BitOperations
    {
        public static byte[] FromUInt16(ushort value)
        {
            byte[] bytes = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
            return bytes;
        }

        public static byte[] FromUInt32(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            return bytes;
        }

        public static ushort ToUInt16(byte[] data, int index)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index));
        }

        public static uint ToUInt32(byte[] data, int index)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(index));
        }
    }
}

namespace Schneider.CIPLibrary.Communication.Cip.CipModeling
{
    /// <summary>Kind of an attribute.</summary>
    public enum CipAttributeType
    {
        Read
    }

    /// <summary>Access rule of an attribute.</summary>
    public enum CipAttributeAccessRule
    {
        NotApplicable
    }

    /// <summary>An attribute of a CIP object, decoding its value from a packed answer.</summary>
    public abstract class CipAttribute
    {
        /// <summary>Decodes the value that starts at offset; returns the offset after it.</summary>
        internal abstract int Decode(byte[] data, int offset);
    }
}

namespace Schneider.CIPLibrary.Communication.Cip.CipModeling.CipAttributeTypes
{
    /// <summary>A structure: its members are packed one after another.</summary>
    public class CipStructureAttribute : CipAttribute
    {
        public CipStructureAttribute(ushort attributeId, CipAttributeType type, CipAttributeAccessRule accessRule,
            List<CipAttribute> members)
        {
            Members = members;
        }

        public List<CipAttribute> Members { get; }

        internal override int Decode(byte[] data, int offset)
        {
            foreach (CipAttribute member in Members)
            {
                offset = member.Decode(data, offset);
            }
            return offset;
        }
    }
}

namespace Schneider.CIPLibrary.Communication.Cip.CipModeling.CipAttributeTypes.CipElementaryAttributeTypes
{
    /// <summary>USINT: one byte.</summary>
    public class CipUSIntAttribute : CipAttribute
    {
        public byte Value { get; private set; }

        internal override int Decode(byte[] data, int offset)
        {
            Value = data[offset];
            return offset + 1;
        }
    }

    /// <summary>UINT: two bytes.</summary>
    public class CipUIntAttribute : CipAttribute
    {
        public CipUIntAttribute(ushort attributeId, CipAttributeType type, CipAttributeAccessRule accessRule)
        {
        }

        public ushort Value { get; private set; }

        internal override int Decode(byte[] data, int offset)
        {
            Value = BitOperations.ToUInt16(data, offset);
            return offset + 2;
        }
    }

    /// <summary>WORD: a 16-bit string, packed as a UINT.</summary>
    public class CipWordAttribute : CipUIntAttribute
    {
        public CipWordAttribute(ushort attributeId, CipAttributeType type, CipAttributeAccessRule accessRule)
            : base(attributeId, type, accessRule)
        {
        }
    }

    /// <summary>UDINT: four bytes.</summary>
    public class CipUDIntAttribute : CipAttribute
    {
        public CipUDIntAttribute(ushort attributeId, CipAttributeType type, CipAttributeAccessRule accessRule)
        {
        }

        public uint Value { get; private set; }

        internal override int Decode(byte[] data, int offset)
        {
            Value = BitOperations.ToUInt32(data, offset);
            return offset + 4;
        }
    }

    /// <summary>A SHORT_STRING value.</summary>
    public class CipShortString
    {
        public string Text { get; internal set; }
    }

    /// <summary>SHORT_STRING: a length byte, then that many characters.</summary>
    public class CipShortStringAttribute : CipAttribute
    {
        public CipShortStringAttribute(ushort attributeId, CipAttributeType type, CipAttributeAccessRule accessRule)
        {
        }

        public CipShortString Value { get; } = new CipShortString();

        internal override int Decode(byte[] data, int offset)
        {
            int length = data[offset];
            Value.Text = Encoding.ASCII.GetString(data, offset + 1, length);
            return offset + 1 + length;
        }
    }
}

namespace Schneider.CIPLibrary.Communication.Cip.Transactions
{
    /// <summary>Builds a Get_Attributes_All request and decodes its answer into the attributes in order.</summary>
    public class GetAttributesAllTransactionBuilder
    {
        private const byte GetAttributesAllServiceCode = 0x01;

        public GetAttributesAllTransactionBuilder(List<CipAttribute> attributeList)
        {
            AttributeList = attributeList;
        }

        public ObjectAddress Address { get; set; }

        public List<CipAttribute> AttributeList { get; }

        public CipTransactionRequest CreateTransactionRequest()
        {
            return new CipTransactionRequest(Guid.NewGuid().ToString(), GetAttributesAllServiceCode, Address);
        }

        /// <summary>Decodes the answer; an error status or a short answer throws.</summary>
        public void MapTransactionResponse(CipTransactionResponse response)
        {
            if (response.GeneralStatus != 0)
            {
                throw new InvalidOperationException(
                    string.Format("Get_Attributes_All failed with general status 0x{0:X2}.", response.GeneralStatus));
            }
            try
            {
                int offset = 0;
                foreach (CipAttribute attribute in AttributeList)
                {
                    offset = attribute.Decode(response.TransactionData, offset);
                }
            }
            catch (Exception exception) when (exception is ArgumentException || exception is IndexOutOfRangeException)
            {
                throw new InvalidOperationException("The Get_Attributes_All answer is too short.", exception);
            }
        }
    }
}
