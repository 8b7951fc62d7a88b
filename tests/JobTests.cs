/*
 * Runs each controller job the way the caller does, through a Rig whose simulated module answers
 * in this process. The jobs covered are initializing with bad timeouts or null arguments, opening
 * and keeping a DTM session, releasing it, reading and writing parameters, sending an explicit
 * message, and aborting. Parameter accesses run on a thread that Rig.Access joins before it reads
 * the callback's result, so each assertion sees a finished access.
 */
using System;
using System.Linq;
using System.Threading;
using Fdt.Cip;
using Fdt.Communication.Cip;
using Fdt.Dtm.Network.Cip;
using Schneider.CIPLibrary.Communication.Cip.CipOnlineParameter;
using Schneider.CIPLibrary.Communication.Cip.EipBusMapping;
using Stubs;
using TORBEVEX.ConfigurationController.Cet;
using TORBEVEX.Exceptions;
using TORBEVEX.Interop.Interfaces;
using Xunit;

namespace TORBEVEX.CipCommunication.Tests
{
    /// <summary>One test a job, run the way the caller runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The module attributes that the tests map parameters to sit in this class; the module
        /// answers any class it has been given attributes for.
        /// </summary>
        private const ushort ParameterClass = 0x0F;

        [Fact]
        public void Initialize_HandsTheChannelTheTimeoutsClampedWithAWarningEach()
        {
            using Rig rig = new Rig("CommunicationSettings/ConnectTimeout=100;CommunicationSettings/DisconnectTimeout=70000");

            // ConnectTimeout 100 comes back as 3000 and DisconnectTimeout 70000 as 60000, each
            // with its own warning; TransactionTimeout, which is not given, keeps 6000.
            Assert.Equal((3000u, 60000u, 6000u),
                (rig.Channel.ConnectTimeout, rig.Channel.DisconnectTimeout, rig.Channel.TransactionTimeout));
            Assert.Equal(2, rig.Caller.Log.Count(entry => entry.Level == LoggerLevel.WARNING));
        }

        [Fact]
        public void Initialize_PutsAllTimeoutsBackToTheDefaultWhenOneIsNotANumber()
        {
            using Rig rig = new Rig("CommunicationSettings/ConnectTimeout=100;CommunicationSettings/TransactionTimeout=soon");

            // One value that is not a number sends every timeout back to 6000, the ConnectTimeout
            // of 100 too, and no clamping warning is logged.
            Assert.Equal((6000u, 6000u, 6000u),
                (rig.Channel.ConnectTimeout, rig.Channel.DisconnectTimeout, rig.Channel.TransactionTimeout));
            Assert.DoesNotContain(rig.Caller.Log, entry => entry.Level == LoggerLevel.WARNING);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        public void Initialize_ThrowsFxmExceptionForANullArgument(int nullArgument)
        {
            Caller caller = new Caller();
            // One Caller serves as language support, dialog service, logger and checksum notifier;
            // the theory nulls each of the seven arguments in turn, and any FxmException subtype
            // passes.
            object[] arguments =
            {
                new SimulatedCipChannel(), caller, caller, caller, Rig.ShippedConfigPath,
                new CetControlDtmConfigurationHander(Rig.ModuleConfiguration), caller
            };
            arguments[nullArgument] = null;

            Assert.ThrowsAny<FxmException>(() => new CommunicationController().Initialize(
                (ICipAccessSynchron)arguments[0], (ILanguageSupport)arguments[1], (IUserDialogService)arguments[2],
                (ILogger)arguments[3], (string)arguments[4], (CetControlDtmConfigurationHander)arguments[5],
                (IChecksumStateNotify)arguments[6]));
        }

        [Fact]
        public void PrepareCommunication_OpensADtmSessionWithAMatchingModule()
        {
            using Rig rig = new Rig();

            Assert.True(rig.Controller.PrepareCommunication(rig.Address));
            Assert.True(rig.Module.HasOpenSession);
            // The DTM configuration here is the module's own, so the checksums match and the
            // notifier gets a single true.
            Assert.Equal(new[] { true }, rig.Caller.ChecksumStates);
            Assert.Empty(rig.Caller.Dialogs);
        }

        [Fact]
        public void HeartBeat_KeepsTheSessionAndReleasesTheConnectionsOnceTheModuleIsGone()
        {
            using Rig rig = new Rig();
            Assert.True(rig.Controller.PrepareCommunication(rig.Address));

            // Waits past the module's one-second heartbeat period with the channel connected; once
            // the module is removed, every exchange throws TimeoutException, and the test expects
            // the controller to disconnect the channel within ten seconds.
            Thread.Sleep(1500);
            Assert.True(rig.Channel.IsConnected());
            rig.Module.Remove();

            Assert.True(SpinWait.SpinUntil(() => !rig.Channel.IsConnected(), TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void PrepareToReleaseCommunication_ClosesTheSessionAndTheConnection()
        {
            using Rig rig = new Rig();
            Assert.True(rig.Controller.PrepareCommunication(rig.Address));

            Assert.True(rig.Controller.PrepareToReleaseCommunication());

            Assert.False(rig.Module.HasOpenSession);
            Assert.False(rig.Channel.IsConnected());
        }

        [Fact]
        public void Parameters_AreReadIntoTheModelAndWrittenToTheModule()
        {
            using Rig rig = new Rig();
            rig.Module.SetAttribute(ParameterClass, 1, 1, new byte[] { 0xDC, 0x05 });
            rig.Module.SetAttribute(ParameterClass, 2, 1, new byte[] { 0x14, 0x00 });
            EipBusMappingModel mapping = new EipBusMappingModel();
            mapping.Add("Speed", ParameterClass, 1, 1);
            mapping.Add("Ramp", ParameterClass, 2, 1);
            // Instance 9 has no attribute at the module, which answers status 0x14, so the access
            // that names Missing ends as Failed.
            mapping.Add("Missing", ParameterClass, 9, 1);
            CipOnlineParameterModel model = new CipOnlineParameterModel();
            CipCommunicationHandler handler = rig.Controller.CommunicationHandler;
            Assert.True(rig.Controller.PrepareCommunication(rig.Address));

            Assert.Equal(ParameterAccessResult.Succeeded, Rig.Access(callback =>
                handler.ReadParameters(model, mapping, new[] { "Speed", "Ramp" }, callback, null)));
            Assert.Equal(new byte[] { 0xDC, 0x05 }, model["Speed"]);
            Assert.Equal(new byte[] { 0x14, 0x00 }, model["Ramp"]);

            // The new value has the stored attribute's two-byte length; the module refuses a
            // Set_Attribute_Single of any other length.
            model["Speed"] = new byte[] { 0xC4, 0x09 };
            Assert.Equal(ParameterAccessResult.Succeeded, Rig.Access(callback =>
                handler.WriteParameters(model, mapping, new[] { "Speed" }, callback, null)));
            Assert.Equal(new byte[] { 0xC4, 0x09 }, rig.Module.GetAttribute(ParameterClass, 1, 1));

            Assert.Equal(ParameterAccessResult.Failed, Rig.Access(callback =>
                handler.ReadWriteParameters(model, mapping, new[] { "Ramp", "Missing" }, new string[0], callback, null)));

            rig.Controller.PrepareToReleaseCommunication();
            // After release the call itself throws FxmException, which is why the callback passed
            // is null.
            Assert.Throws<FxmException>(() => handler.ReadParameters(model, mapping, new[] { "Speed" }, null, null));
        }

        [Fact]
        public void SendExplicitMessage_ReturnsTheModulesAnswer()
        {
            using Rig rig = new Rig();
            rig.Module.SetAttribute(ParameterClass, 1, 1, new byte[] { 0x2A, 0x00 });
            Assert.True(rig.Controller.PrepareCommunication(rig.Address));

            // Service 0x0E is Get_Attribute_Single at the module, so the answer carries the stored
            // bytes unchanged.
            CipTransactionResponse response = rig.Controller.CommunicationHandler.SendExplicitMessage(
                new CipTransactionRequest("key", 0x0E, new ObjectAddress(new ObjectId(ParameterClass, 1), 1)));

            Assert.Equal(new byte[] { 0x2A, 0x00 }, response.TransactionData);
        }

        [Fact]
        public void Abort_SkipsTheTransactionsThatFollowUntilTheNextConnect()
        {
            using Rig rig = new Rig();
            rig.Module.SetAttribute(ParameterClass, 1, 1, new byte[] { 0x2A, 0x00 });
            EipBusMappingModel mapping = new EipBusMappingModel();
            mapping.Add("Speed", ParameterClass, 1, 1);
            CipOnlineParameterModel model = new CipOnlineParameterModel();
            CipCommunicationHandler handler = rig.Controller.CommunicationHandler;
            Assert.True(rig.Controller.PrepareCommunication(rig.Address));

            handler.Abort();

            Assert.Equal(ParameterAccessResult.Aborted, Rig.Access(callback =>
                handler.ReadParameters(model, mapping, new[] { "Speed" }, callback, null)));
            Assert.Null(model["Speed"]);

            // A DTM connect while the module still holds a session is refused with
            // MasterAlreadyPresent, so the test waits up to ten seconds for the module to report
            // none; the module drops a session unheard for over five heartbeat periods of one
            // second.
            SpinWait.SpinUntil(() => !rig.Module.HasOpenSession, TimeSpan.FromSeconds(10));
            Assert.True(rig.Controller.PrepareCommunication(rig.Address));
            // After a new PrepareCommunication the abort no longer applies, and the same read
            // succeeds.
            Assert.Equal(ParameterAccessResult.Succeeded, Rig.Access(callback =>
                handler.ReadParameters(model, mapping, new[] { "Speed" }, callback, null)));
            Assert.Equal(new byte[] { 0x2A, 0x00 }, model["Speed"]);
        }
    }
}
