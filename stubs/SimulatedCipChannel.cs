// Stand-in for the CIP channel that the caller hands in (ICipAccessSynchron): instead of a network it
// reaches the SimulatedGatewayModule at the target's IP address in this process. Two channels can
// reach one module.
using System;
using System.Net;
using Fdt.Communication.Cip;
using Fdt.Dtm.Cip;
using Fdt.Dtm.Network.Cip;

namespace Stubs
{
    /// <summary>A channel to the simulated gateway modules.</summary>
    public class SimulatedCipChannel : ICipAccessSynchron
    {
        private IPAddress _connectedAddress;

        public uint ConnectTimeout { get; private set; }

        public uint DisconnectTimeout { get; private set; }

        public uint TransactionTimeout { get; private set; }

        /// <summary>Connects where a module answers at the target's address, else throws.</summary>
        public void Connect(CipNetworkType networkType, CipDevice device)
        {
            IPAddress address = device.TargetAddress.NodeAddress.Address;
            if (SimulatedGatewayModule.At(address) == null)
            {
                throw new TimeoutException(string.Format("No device answered at {0} within {1} ms.", address, ConnectTimeout));
            }
            _connectedAddress = address;
        }

        public void Disconnect()
        {
            _connectedAddress = null;
        }

        public bool IsConnected()
        {
            return _connectedAddress != null;
        }

        /// <summary>Hands the request to the module; not connected or no answer throws.</summary>
        public CipTransactionResponse DataExchange(CipTransactionRequest request)
        {
            if (_connectedAddress == null)
            {
                throw new InvalidOperationException("The channel is not connected.");
            }
            SimulatedGatewayModule module = SimulatedGatewayModule.At(_connectedAddress);
            if (module == null)
            {
                throw new TimeoutException(string.Format(
                    "No answer from {0} within {1} ms.", _connectedAddress, TransactionTimeout));
            }
            return module.Answer(request);
        }

        /// <summary>Exchanges complete before they return, so none is left to cancel.</summary>
        public void Abort()
        {
        }

        public void SetTimeouts(uint connectTimeout, uint disconnectTimeout, uint transactionTimeout)
        {
            ConnectTimeout = connectTimeout;
            DisconnectTimeout = disconnectTimeout;
            TransactionTimeout = transactionTimeout;
        }
    }
}
