/*
 * Checks two controller behaviours against a Rig's simulated module: a second release of
 * communication must log no error, and a heartbeat service stopped right after it starts must not
 * be running 300 ms later.
 */
using System.Linq;
using System.Threading;
using Fdt.Dtm.Cip.EtherNetIP;
using TORBEVEX.Interop.Interfaces;
using Xunit;

namespace TORBEVEX.CipCommunication.Tests
{
    /// <summary>The two faults mended in the first commit's code.</summary>
    public class FaultTests
    {
        [Fact]
        public void SecondRelease_SendsNoDisconnectOnTheClosedDtmSession()
        {
            using Rig rig = new Rig();
            Assert.True(rig.Controller.PrepareCommunication(rig.Address));
            rig.Controller.PrepareToReleaseCommunication();

            // The first release has already closed the session and the connection, so this call
            // passes only if it logs nothing at error level.
            rig.Controller.PrepareToReleaseCommunication();

            Assert.DoesNotContain(rig.Caller.Log, entry => entry.Level == LoggerLevel.LOGLEVEL_ERROR);
        }

        [Fact]
        public void HeartBeatStopRightAfterStart_LeavesNoHeartBeatRunning()
        {
            using Rig rig = new Rig();
            EtherNetIPNodeAddress address = new EtherNetIPNodeAddress(rig.Address);
            Assert.True(rig.Controller.CommunicationHandler.SendConnectRequest(
                address, new EtherNetIPDeviceScanInfo(address, 0, 0, 0, "", 0, 0)));
            CipDtmObject dtmObject = new CipDtmObject();
            dtmObject.Initialize(rig.Controller.CommunicationHandler, rig.Caller);
            Assert.True(dtmObject.Connect());
            HeartBeatService heartBeatService = new HeartBeatService();
            heartBeatService.Initialize(dtmObject);

            // Stop follows Start at once, and the sleep then gives a heartbeat that starts late
            // time to show as running before the check.
            heartBeatService.Start(null);
            heartBeatService.Stop();

            Thread.Sleep(300);
            Assert.False(heartBeatService.IsHeartBeatServiceRunning);
            dtmObject.Disconnect();
        }
    }
}
