/*
 * Drives PrepareCommunication into each step that fails: no module at the address, another
 * identity, a session held by a second controller, an incompatible firmware major, and altered DTM
 * object answers. Each test checks the single error dialog and the connection state left behind.
 * ChecksumTests covers the configuration checksum comparison, where a mismatch or a missing DTM
 * configuration shows a dialog yet preparation still returns true.
 */
using System.Linq;
using Fdt.Communication.Cip;
using TORBEVEX.Interop.Interfaces;
using Xunit;

namespace TORBEVEX.CipCommunication.Tests
{
    /// <summary>The steps of PrepareCommunication that fail, and what each leaves behind.</summary>
    public class PrepareFailureTests
    {
        [Fact]
        public void NoModuleAtTheAddress_ReturnsFalse()
        {
            using Rig rig = new Rig();

            // NextAddress returns an address where no module is registered, so the channel's
            // Connect throws TimeoutException.
            Assert.False(rig.Controller.PrepareCommunication(Rig.NextAddress()));
            Assert.False(rig.Channel.IsConnected());
        }

        [Fact]
        public void AnotherIdentity_ShowsBothIdentitiesAndDisconnects()
        {
            using Rig rig = new Rig("DeviceIdentity/VendorId=999");

            Assert.False(rig.Controller.PrepareCommunication(rig.Address));

            (IconType icon, string title, string message) = rig.Caller.Dialogs.Single();
            Assert.Equal(IconType.IconError, icon);
            Assert.Equal(Rig.Text("DEVICE_TYPE_CHECK_FAILED_DIALOG_TITLE"), title);
            // The expected identity comes from the config with VendorId changed to 999; the module
            // reports vendor 1000, and revision 1.2 joins its major and minor revisions.
            Assert.Contains("Expected device: vendor ID 999, device type 12, product code 42, revision 1.2", message);
            Assert.Contains("Connected device: vendor ID 1000, device type 12, product code 42, revision 1.2", message);
            Assert.False(rig.Channel.IsConnected());
            Assert.False(rig.Module.HasOpenSession);
        }

        [Fact]
        public void SessionHeldBySecondController_ShowsMasterAlreadyPresent()
        {
            using Rig first = new Rig();
            using Rig second = new Rig(sameModule: first);
            Assert.True(first.Controller.PrepareCommunication(first.Address));

            // Both rigs reach one module through separate channels; the module refuses the second
            // DTM connect with MasterAlreadyPresent and keeps the first session open.
            Assert.False(second.Controller.PrepareCommunication(second.Address));

            (IconType icon, string title, string message) = second.Caller.Dialogs.Single();
            Assert.Equal(Rig.Text("DTM_OBJECT_CONNECT_FAILED_DIALOG_TITLE"), title);
            Assert.Contains(Rig.Text("DTM_OBJECT_CONNECT_RESPONSE_Cmd_PRM_Master_Already_present"), message);
            Assert.False(second.Channel.IsConnected());
            Assert.True(first.Module.HasOpenSession);
        }

        [Fact]
        public void OtherFirmwareMajor_ShowsBothVersionsAndClosesTheSession()
        {
            using Rig rig = new Rig("CompatibleFirmwareVersion/Major=3");

            Assert.False(rig.Controller.PrepareCommunication(rig.Address));

            (IconType icon, string title, string message) = rig.Caller.Dialogs.Single();
            Assert.Equal(Rig.Text("DTM_OBJECT_COMPAREFIRMWAREVERSION_FAILED_DIALOG_TITLE"), title);
            Assert.Contains("Compatible version: 3.0.0.0. Module version: 2.1.0.5.", message);
            Assert.False(rig.Module.HasOpenSession);
            Assert.False(rig.Channel.IsConnected());
        }

        [Theory]
        [InlineData(1, "short", "Cmd_PRM_Connect: the answer has 10 bytes; at least 18 are expected.")]
        [InlineData(1, "echo", "Cmd_PRM_Connect: the answer's command is 130; 129 is expected.")]
        [InlineData(2, "status", "Cmd_PRM_GetCurrentState: the module answered with status Cmd_PRM_Bad_DTM_Bus_Master_State (8).")]
        public void WrongDtmObjectAnswer_FailsWithTheTextOfItsCheck(byte command, string fault, string text)
        {
            using Rig rig = new Rig(alter: (request, response) =>
            {
                // Only DTM object frames (service 0x4F) whose command byte, at index 2, is the one
                // under test are altered; all others pass unchanged.
                if (request.ServiceCode != 0x4F || request.TransactionData[2] != command)
                {
                    return response;
                }
                // Working on a copy leaves the module's own frame untouched by the changes below.
                byte[] data = response.TransactionData.ToArray();
                switch (fault)
                {
                    case "short":
                        // The module's connect answer has 18 bytes: three header bytes, two length
                        // bytes, the status and twelve data bytes, so ten is too few.
                        data = data.Take(10).ToArray();
                        break;
                    case "echo":
                        // The module echoes the command with 0x80 set, which is 0x81 (129) for
                        // connect; 0x82 (130) is the echo of command 2.
                        data[2] = 0x82;
                        break;
                    default:
                        // Index 5 holds the status byte, after the control, service and command
                        // bytes and the two length bytes.
                        data[5] = 8;
                        break;
                }
                return new CipTransactionResponse(response.TransactionKey, response.GeneralStatus, data);
            });

            Assert.False(rig.Controller.PrepareCommunication(rig.Address));

            (IconType icon, string title, string message) = rig.Caller.Dialogs.Single();
            Assert.Equal(IconType.IconError, icon);
            Assert.EndsWith(text, message);
            Assert.False(rig.Channel.IsConnected());
        }
    }

    /// <summary>The configuration checksum comparison during PrepareCommunication.</summary>
    public class ChecksumTests
    {
        [Fact]
        public void Mismatch_ShowsBothChecksumsInHexAndNotifiesFalse_AndPreparationGoesOn()
        {
            byte[] dtmConfiguration = { 1, 2, 3 };
            using Rig rig = new Rig(dtmConfiguration: dtmConfiguration);

            Assert.True(rig.Controller.PrepareCommunication(rig.Address));

            // The module reports the CRC-32 of its configuration in its GetCurrentState answer;
            // the dialog prints both checksums in eight hex digits, and preparation still succeeds
            // with the notifier told false.
            string expected = string.Format("Module checksum: {0:X8}. DTM checksum: {1:X8}.",
                System.IO.Hashing.Crc32.HashToUInt32(Rig.ModuleConfiguration),
                System.IO.Hashing.Crc32.HashToUInt32(dtmConfiguration));
            Assert.EndsWith(expected, rig.Caller.Dialogs.Single().Message);
            Assert.Equal(new[] { false }, rig.Caller.ChecksumStates);
        }

        [Fact]
        public void NoDtmConfiguration_ShowsTheGetChecksumDialog()
        {
            using Rig rig = new Rig(dtmConfiguration: new byte[0]);

            Assert.True(rig.Controller.PrepareCommunication(rig.Address));

            Assert.Equal(Rig.Text("DTM_OBJECT_GETDTMCHECKSUM_FAILED_DIALOG_TITLE"), rig.Caller.Dialogs.Single().Title);
            Assert.Empty(rig.Caller.ChecksumStates);
        }

        [Fact]
        public void CompareChecksumFalse_LeavesTheNotifierUntouched()
        {
            using Rig rig = new Rig("CommunicationSettings/CompareChecksum=False", dtmConfiguration: new byte[] { 1 });

            // CompareChecksum set to False skips the comparison, so a one-byte configuration that
            // differs from the module's raises no dialog and no notification.
            Assert.True(rig.Controller.PrepareCommunication(rig.Address));

            Assert.Empty(rig.Caller.Dialogs);
            Assert.Empty(rig.Caller.ChecksumStates);
        }
    }
}
