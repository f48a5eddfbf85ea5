using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace FluxPose_UI.Tests
{
    public class ProgramTests(ProgramFixture fixture) : IClassFixture<ProgramFixture>
    {
        [Fact]
        public void MasterRequestsAreAnsweredThroughTheStartedMaster()
        {
            var devices = JObject.Parse(fixture.Get("/master/devices?query="));
            Assert.True((bool)devices["success"]!);
            Assert.Equal(new[] { 1, 2 }, JArray.Parse((string)devices["data"]!).Select(device => (int)device["ID"]!));

            var unknown = JObject.Parse(fixture.Get("/master/nothing?query="));
            Assert.False((bool)unknown["success"]!);
            Assert.Equal("UnknownRequest", (string)unknown["result"]!);
        }

        [Fact]
        public void SettingsAreSavedAndReset()
        {
            var settings = JObject.Parse(fixture.Get("/backend/settings"));
            settings["easyAdvancedMode"] = "advanced";
            settings["ShowDevOptionsInUI"] = true;
            fixture.Post("/setSettings", settings.ToString());
            Assert.Equal("advanced", (string)JObject.Parse(fixture.Get("/backend/settings"))["easyAdvancedMode"]!);
            Assert.Equal("true", fixture.Get("/backend/devmode"));
            Assert.Contains("\"advanced\"", File.ReadAllText(Path.Combine(fixture.folder, "UI_settings.json")));

            fixture.Post("/resetSettings", "");
            Assert.Equal("ezMode", (string)JObject.Parse(fixture.Get("/backend/settings"))["easyAdvancedMode"]!);
            Assert.Equal("false", fixture.Get("/backend/devmode"));
            Assert.Contains("\"ezMode\"", File.ReadAllText(Path.Combine(fixture.folder, "UI_settings.json")));
        }

        [Fact]
        public void VRAppIsSeenWhileItRuns()
        {
            Assert.Equal("false", fixture.Get("/backend/isVRAppRunning"));
            string vrserver = Path.Combine(fixture.folder, "vrserver");
            File.Copy("/bin/sleep", vrserver);
            using var vrApp = Process.Start(vrserver, "30");
            try
            {
                Assert.Equal("true", fixture.Get("/backend/isVRAppRunning"));
            }
            finally
            {
                vrApp.Kill();
            }
        }

        [Fact]
        public void OnlyWebAddressesAreOpened()
        {
            string opened = Path.Combine(fixture.folder, "opened.txt");
            fixture.Post("/openWebpageInDefaultBrowser?url=file:///etc/passwd", "");
            fixture.Post("/openWebpageInDefaultBrowser?url=https://example.com/", "");
            ProgramFixture.WaitUntil(() => File.Exists(opened));
            Thread.Sleep(500);
            Assert.Equal("https://example.com/\n", File.ReadAllText(opened));
        }
    }
}
