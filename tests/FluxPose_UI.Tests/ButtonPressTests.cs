/*
 * Checks end to end that a button press on a separately started Master reaches the UI's
 * communicator as an OnDeviceButtonPress event carrying the right device ID; the Master runs from
 * the built program folder with its standard input redirected, so the test can type "press 2" into
 * it once the communicator is connected.
 */
using System.Diagnostics;

namespace FluxPose_UI.Tests
{
    public class ButtonPressTests
    {
        [Fact]
        public void ButtonPressOnTheMasterRaisesOnDeviceButtonPress()
        {
            var startInfo = new ProcessStartInfo("dotnet", "FluxPose_Master.dll -localhost") { WorkingDirectory = ProgramFixture.BuiltProgramFolder, RedirectStandardInput = true };
            using var master = Process.Start(startInfo)!;
            var communicator = new UIMasterCommunicator();
            // TrySetResult keeps the first reported ID, and a later event returns false instead of
            // throwing.
            var pressed = new TaskCompletionSource<uint>();
            communicator.OnDeviceButtonPress += deviceID => pressed.TrySetResult(deviceID);
            try
            {
                communicator.InitializeMasterCommunicator();
                // Writing the press only after the communicator is connected keeps it from being
                // sent before there is a connection to report it on.
                ProgramFixture.WaitUntil(() => communicator.isConnected);
                master.StandardInput.WriteLine("press 2");
                // Wait gives false after 10000 ms without a result, so a missing event fails the
                // test instead of hanging it.
                Assert.True(pressed.Task.Wait(10000));
                Assert.Equal(2u, pressed.Task.Result);
            }
            finally
            {
                // This runs even when an assertion fails, so the Master process is never left
                // running after the test.
                master.Kill();
                communicator.Stop();
            }
        }
    }
}
