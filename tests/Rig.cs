using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Fdt.Communication.Cip;
using Fdt.Dtm.Cip;
using Fdt.Dtm.Network.Cip;
using Stubs;
using TORBEVEX.ConfigurationController.Cet;
using TORBEVEX.Interop.Interfaces;

namespace TORBEVEX.CipCommunication.Tests
{
    /// <summary>
    /// A controller initialized as the caller does it, with a channel to its own simulated module
    /// (or to another rig's), and the caller's parts recording what they get.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        internal static readonly byte[] ModuleConfiguration = Encoding.ASCII.GetBytes("PRM configuration of the module");
        internal static readonly string ShippedConfigPath = Path.Combine(AppContext.BaseDirectory, "DtmConfig.xml");
        private static readonly XElement Strings =
            XElement.Load(Path.Combine(AppContext.BaseDirectory, "CipCommunicationStrings.xml"));
        private static int _lastHost = 1;

        internal readonly string Address;
        internal readonly SimulatedGatewayModule Module;
        internal readonly SimulatedCipChannel Channel = new SimulatedCipChannel();
        internal readonly Caller Caller = new Caller();
        internal readonly CommunicationController Controller = new CommunicationController();

        /// <param name="settings">DtmConfig.xml changes, as "Section/Key=Value;...".</param>
        /// <param name="dtmConfiguration">The DTM's PRM configuration; the module's when not given.</param>
        /// <param name="sameModule">A rig whose module this one's channel reaches.</param>
        /// <param name="alter">Alters the module's answers on their way to the controller.</param>
        internal Rig(string settings = "", byte[] dtmConfiguration = null, Rig sameModule = null,
            Func<CipTransactionRequest, CipTransactionResponse, CipTransactionResponse> alter = null)
        {
            Address = sameModule?.Address ?? NextAddress();
            Module = sameModule?.Module ?? new SimulatedGatewayModule(Address, ModuleConfiguration);
            Controller.Initialize(
                alter == null ? Channel : new AlteringChannel(Channel, alter),
                Caller, Caller, Caller,
                ConfigWith(settings),
                new CetControlDtmConfigurationHander(dtmConfiguration ?? ModuleConfiguration),
                Caller);
        }

        /// <summary>An address of this machine where no module answers yet.</summary>
        internal static string NextAddress()
        {
            return "127.0.1." + Interlocked.Increment(ref _lastHost);
        }

        /// <summary>A copy of the shipped DtmConfig.xml with the changes given as "Section/Key=Value;...".</summary>
        internal static string ConfigWith(string settings)
        {
            if (settings.Length == 0)
            {
                return ShippedConfigPath;
            }
            XDocument config = XDocument.Load(ShippedConfigPath);
            foreach (string[] setting in settings.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('/', '=')))
            {
                config.Root.Element(setting[0]).Element(setting[1]).Value = setting[2];
            }
            string path = Path.GetTempFileName();
            config.Save(path);
            return path;
        }

        internal static string Text(string nlsKey)
        {
            return Strings.Element(nlsKey).Value;
        }

        /// <summary>Runs a parameter access and waits for its callback's result.</summary>
        internal static ParameterAccessResult Access(Func<ParameterAccessFinishedCallback, Thread> start)
        {
            ParameterAccessResult? result = null;
            start((accessResult, callbackObject) => result = accessResult).Join();
            return result.Value;
        }

        public void Dispose()
        {
            Controller.PrepareToReleaseCommunication();
            Module.Remove();
        }
    }

    /// <summary>The caller's language strings, dialogs, logger and checksum notifier.</summary>
    internal sealed class Caller : ILanguageSupport, IUserDialogService, ILogger, IChecksumStateNotify
    {
        internal readonly List<(IconType Icon, string Title, string Message)> Dialogs = new List<(IconType, string, string)>();
        internal readonly List<(LoggerLevel Level, string Message)> Log = new List<(LoggerLevel, string)>();
        internal readonly List<bool> ChecksumStates = new List<bool>();

        public string GetNlsString(string nlsKey)
        {
            return Rig.Text(nlsKey);
        }

        public void ShowDialog(IconType iconType, string title, string message)
        {
            lock (Dialogs) { Dialogs.Add((iconType, title, message)); }
        }

        public void LogMessage(LoggerLevel level, string source, string method, string message)
        {
            lock (Log) { Log.Add((level, message)); }
        }

        public void SetState(bool state)
        {
            ChecksumStates.Add(state);
        }
    }

    /// <summary>The stand-in channel, with the module's answers altered on their way back.</summary>
    internal sealed class AlteringChannel : ICipAccessSynchron
    {
        private readonly ICipAccessSynchron _channel;
        private readonly Func<CipTransactionRequest, CipTransactionResponse, CipTransactionResponse> _alter;

        internal AlteringChannel(ICipAccessSynchron channel,
            Func<CipTransactionRequest, CipTransactionResponse, CipTransactionResponse> alter)
        {
            _channel = channel;
            _alter = alter;
        }

        public void Connect(CipNetworkType networkType, CipDevice device) => _channel.Connect(networkType, device);

        public void Disconnect() => _channel.Disconnect();

        public bool IsConnected() => _channel.IsConnected();

        public CipTransactionResponse DataExchange(CipTransactionRequest request) =>
            _alter(request, _channel.DataExchange(request));

        public void Abort() => _channel.Abort();

        public void SetTimeouts(uint connectTimeout, uint disconnectTimeout, uint transactionTimeout) =>
            _channel.SetTimeouts(connectTimeout, disconnectTimeout, transactionTimeout);
    }
}
