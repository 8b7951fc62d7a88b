// Stand-in for the online parameter model, its working copy (MmSoftware.DtmManager.Parameter) and the
// EtherNet/IP bus mapping of the CIP library (Schneider.CIPLibrary.Communication.Cip.*): parameter
// values are the raw bytes of the attributes they are mapped to.
using System;
using System.Collections.Generic;
using System.Linq;
using Fdt;
using Fdt.Cip;
using Fdt.Communication;
using Fdt.Communication.Cip;
using MmSoftware.DtmManager.Parameter;
using Schneider.CIPLibrary.Communication.Cip.CipOnlineParameter;

namespace MmSoftware.DtmManager.Parameter
{
    /// <summary>A copy of a parameter model's values; CommitChanges writes them back into the model.</summary>
    public interface IWorkingCopy
    {
        byte[] this[string parameterId] { get; set; }

        void CommitChanges();
    }
}

namespace Schneider.CIPLibrary.Communication.Cip.CipOnlineParameter
{
    /// <summary>Parameter values by parameter id.</summary>
    public class CipOnlineParameterModel
    {
        private readonly Dictionary<string, byte[]> _values;

        public CipOnlineParameterModel()
        {
            _values = new Dictionary<string, byte[]>();
        }

        private CipOnlineParameterModel(Dictionary<string, byte[]> values)
        {
            _values = new Dictionary<string, byte[]>(values);
        }

        /// <summary>The value of a parameter; null where it has none.</summary>
        public byte[] this[string parameterId]
        {
            get { return _values.TryGetValue(parameterId, out byte[] value) ? value : null; }
            set { _values[parameterId] = value; }
        }

        public IWorkingCopy CreateWorkingCopy()
        {
            return new WorkingCopy(this);
        }

        private sealed class WorkingCopy : CipOnlineParameterModel, IWorkingCopy
        {
            private readonly CipOnlineParameterModel _model;

            internal WorkingCopy(CipOnlineParameterModel model) : base(model._values)
            {
                _model = model;
            }

            public void CommitChanges()
            {
                foreach (KeyValuePair<string, byte[]> pair in _values)
                {
                    _model[pair.Key] = pair.Value;
                }
            }
        }
    }

    /// <summary>A request to read a parameter.</summary>
    public class ParameterReadRequest
    {
        public string ParameterId { get; set; }
    }

    /// <summary>A request to write a parameter.</summary>
    public class ParameterWriteRequest
    {
        public string ParameterId { get; set; }
    }
}

namespace Schneider.CIPLibrary.Communication.Cip.EipBusMapping
{
    /// <summary>Maps parameter ids to the class, instance and attribute that hold them.</summary>
    public class EipBusMappingModel
    {
        private readonly Dictionary<string, ObjectAddress> _addresses = new Dictionary<string, ObjectAddress>();

        public void Add(string parameterId, ushort classId, ushort instanceId, ushort attributeId)
        {
            _addresses[parameterId] = new ObjectAddress(new ObjectId(classId, instanceId), attributeId);
        }

        /// <summary>Creates the job for the requests; an id with no mapping throws KeyNotFoundException.</summary>
        public BusMappingJobBase CreateBusMappingJob(
            IEnumerable<ParameterReadRequest> readRequests,
            IEnumerable<ParameterWriteRequest> writeRequests,
            IWorkingCopy workingCopy)
        {
            BusMappingJobBase job = new BusMappingJobBase(workingCopy);
            foreach (ParameterReadRequest request in readRequests)
            {
                job.Add(request.ParameterId, this.GetAddress(request.ParameterId), false);
            }
            foreach (ParameterWriteRequest request in writeRequests)
            {
                job.Add(request.ParameterId, this.GetAddress(request.ParameterId), true);
            }
            return job;
        }

        private ObjectAddress GetAddress(string parameterId)
        {
            if (!_addresses.TryGetValue(parameterId, out ObjectAddress address))
            {
                throw new KeyNotFoundException("No bus mapping for parameter " + parameterId + ".");
            }
            return address;
        }
    }

    /// <summary>
    /// Reads and writes parameters of a working copy: one Get_Attribute_Single or Set_Attribute_Single
    /// per parameter.
    /// </summary>
    public class BusMappingJobBase
    {
        private const byte GetAttributeSingleServiceCode = 0x0E;
        private const byte SetAttributeSingleServiceCode = 0x10;

        private readonly IWorkingCopy _workingCopy;
        private readonly List<(string ParameterId, ObjectAddress Address, bool IsWrite)> _accesses =
            new List<(string, ObjectAddress, bool)>();
        private readonly Dictionary<string, string> _parameterIdByKey = new Dictionary<string, string>();

        internal BusMappingJobBase(IWorkingCopy workingCopy)
        {
            _workingCopy = workingCopy;
        }

        internal void Add(string parameterId, ObjectAddress address, bool isWrite)
        {
            _accesses.Add((parameterId, address, isWrite));
        }

        /// <summary>One request per parameter; a write carries the working copy's value.</summary>
        public FdtList<TransactionRequest> CreateTransactionRequests()
        {
            FdtList<TransactionRequest> requests = new FdtList<TransactionRequest>();
            foreach ((string parameterId, ObjectAddress address, bool isWrite) in _accesses)
            {
                CipTransactionRequest request = new CipTransactionRequest(Guid.NewGuid().ToString(),
                    isWrite ? SetAttributeSingleServiceCode : GetAttributeSingleServiceCode, address);
                if (isWrite)
                {
                    request.TransactionData = _workingCopy[parameterId];
                }
                _parameterIdByKey[request.TransactionKey] = parameterId;
                requests.Add(request);
            }
            return requests;
        }

        /// <summary>
        /// Matches the answers to the requests by key; a missing answer or an error status throws.
        /// Values read go into the working copy.
        /// </summary>
        public void MapTransactionResponses(FdtList<TransactionResponse> responses, FdtList<TransactionRequest> requests)
        {
            foreach (CipTransactionRequest request in requests)
            {
                string parameterId = _parameterIdByKey[request.TransactionKey];
                CipTransactionResponse response = responses.OfType<CipTransactionResponse>()
                    .FirstOrDefault(r => r.TransactionKey == request.TransactionKey);
                if (response == null)
                {
                    throw new InvalidOperationException("No answer for parameter " + parameterId + ".");
                }
                if (response.GeneralStatus != 0)
                {
                    throw new InvalidOperationException(string.Format(
                        "The device refused parameter {0}: general status 0x{1:X2}.", parameterId, response.GeneralStatus));
                }
                if (request.ServiceCode == GetAttributeSingleServiceCode)
                {
                    _workingCopy[parameterId] = response.TransactionData;
                }
            }
        }
    }
}
