// The caller's part, and no more: it plays the rest of the device tool around the CIP communication
// module, against a simulated gateway module (stubs/) at this machine's address 127.0.0.1.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Schneider.CIPLibrary.Communication.Cip.CipOnlineParameter;
using Schneider.CIPLibrary.Communication.Cip.EipBusMapping;
using Schneider.CIPLibrary.Communication.Cip.Util;
using Stubs;
using TORBEVEX.ConfigurationController.Cet;
using TORBEVEX.Exceptions;
using TORBEVEX.Interop.Interfaces;

namespace TORBEVEX.CipCommunication.Example
{
    internal static class Program
    {
        private const ushort ParameterClass = 0x0F;

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <ip address> [<path to a DtmConfig.xml>]");
                return 2;
            }
            string dtmConfigFilePath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "DtmConfig.xml");
            Trace.Listeners.Add(new ConsoleTraceListener());

            byte[] configuration = Encoding.ASCII.GetBytes("PRM configuration of the gateway module");
            SimulatedGatewayModule module = new SimulatedGatewayModule("127.0.0.1", configuration);
            module.SetAttribute(ParameterClass, 1, 1, BitOperations.FromUInt16(1500));
            module.SetAttribute(ParameterClass, 2, 1, BitOperations.FromUInt16(20));
            CipOnlineParameterModel parameterModel = new CipOnlineParameterModel();
            EipBusMappingModel busMappingModel = new EipBusMappingModel();
            busMappingModel.Add("Speed", ParameterClass, 1, 1);
            busMappingModel.Add("Ramp", ParameterClass, 2, 1);

            ConsoleCaller caller = new ConsoleCaller();
            CommunicationController controller = new CommunicationController();
            bool isReady;
            try
            {
                controller.Initialize(new SimulatedCipChannel(), caller, caller, caller, dtmConfigFilePath,
                    new CetControlDtmConfigurationHander(configuration), caller);
                isReady = controller.PrepareCommunication(args[0]);
            }
            catch (FxmException exception)
            {
                Console.WriteLine(exception.Message + " " + exception.InnerException?.Message);
                return 1;
            }
            Console.WriteLine(isReady ? "Communication prepared with " + args[0] : "Preparation of the communication with " + args[0] + " failed.");
            if (!isReady)
            {
                return 1;
            }

            CipCommunicationHandler handler = controller.CommunicationHandler;
            Access("Read Speed and Ramp", callback =>
                handler.ReadParameters(parameterModel, busMappingModel, new[] { "Speed", "Ramp" }, callback, null));
            PrintParameters(parameterModel, "Speed", "Ramp");
            parameterModel["Speed"] = BitOperations.FromUInt16(2500);
            Access("Write Speed = 2500", callback =>
                handler.WriteParameters(parameterModel, busMappingModel, new[] { "Speed" }, callback, null));
            parameterModel["Speed"] = null; // so that the value printed next comes from the module
            Access("Read Speed back", callback =>
                handler.ReadParameters(parameterModel, busMappingModel, new[] { "Speed" }, callback, null));
            PrintParameters(parameterModel, "Speed");

            controller.PrepareToReleaseCommunication();
            Console.WriteLine("Communication released.");
            return 0;
        }

        private static void Access(string what, Func<ParameterAccessFinishedCallback, Thread> start)
        {
            // Join blocks until the access thread ends, so the callback's result line is printed
            // before the caller goes on to read the model.
            start((result, callbackObject) => Console.WriteLine(what + ": " + result)).Join();
        }

        private static void PrintParameters(CipOnlineParameterModel parameterModel, params string[] parameterIds)
        {
            foreach (string parameterId in parameterIds)
            {
                byte[] value = parameterModel[parameterId];
                // Values are little-endian UINTs, so the bytes [0xC4, 0x09] print as 2500; a
                // parameter never read or written prints "(none)".
                Console.WriteLine("  " + parameterId + " = " + (value == null ? "(none)" : BitOperations.ToUInt16(value, 0).ToString()));
            }
        }
    }

    /// <summary>The caller's language strings, dialogs, logger and checksum notifier, on the console.</summary>
    internal sealed class ConsoleCaller : ILanguageSupport, IUserDialogService, ILogger, IChecksumStateNotify
    {
        private readonly XElement _strings =
            XElement.Load(Path.Combine(AppContext.BaseDirectory, "CipCommunicationStrings.xml"));

        public string GetNlsString(string nlsKey)
        {
            // A key missing from the strings file comes back as the key itself, so no text lookup
            // ever returns null.
            return _strings.Element(nlsKey)?.Value ?? nlsKey;
        }

        public void ShowDialog(IconType iconType, string title, string message)
        {
            Console.WriteLine("[dialog {0}] {1}\n{2}\n", iconType, title, message);
        }

        public void LogMessage(LoggerLevel level, string source, string method, string message)
        {
            Console.WriteLine("[log {0}] {1}: {2}", level, method, message);
        }

        public void SetState(bool state)
        {
            // True means the device's configuration checksum matches the DTM's.
            Console.WriteLine("[checksum state] " + (state ? "matches" : "differs"));
        }
    }
}
