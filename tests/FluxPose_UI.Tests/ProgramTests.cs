/*
 * Exercises the running FluxPose UI end to end over HTTP and SignalR through a fixture that
 * provides a base address, a working folder and Get/Post helpers. The tests check the served page,
 * master requests for devices 1 and 2, settings saved to UI_settings.json, detection of a running
 * vrserver process, browser opening, firmware upload (raw, zipped and file-watched) and live
 * subscription updates. Most firmware tests confirm delivery by polling the SHA-256 the device
 * reports until it matches the hex hash of the sent bytes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FluxPose_UI.Tests
{
    /// <summary>
    /// One fixture instance is shared by every test in this class, so device firmware, settings and
    /// watchers set by one test remain visible to the next unless the test resets them.
    /// </summary>
    public class ProgramTests(ProgramFixture fixture) : IClassFixture<ProgramFixture>
    {
        [Fact]
        public void PageAndSignalRScriptAreServedFromTheEmbeddedFiles()
        {
            Assert.Contains("<title>FluxPose</title>", fixture.Get("/index.html"));
            Assert.Contains("HubConnectionBuilder", fixture.Get("/signalr.min.js"));
        }

        [Fact]
        public void MasterRequestsAreAnsweredThroughTheStartedMaster()
        {
            var devices = JObject.Parse(fixture.Get("/master/devices?query="));
            Assert.True((bool)devices["success"]!);
            // The "data" field holds a JSON array encoded as a string, so it is parsed a second
            // time; the IDs must be exactly 1 then 2.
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
            // Setting ShowDevOptionsInUI to true is expected to flip /backend/devmode to the plain
            // text "true".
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
            // A copy of sleep named vrserver gives the system a running process with that name for
            // 30 seconds; it is killed in the finally block so it cannot outlive the test.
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
    
        string DeviceFirmwareSHA256(int deviceID)
        {
            // The device reply also carries its details as a JSON string inside "data", hence the
            // nested parse.
            return (string)JObject.Parse((string)JObject.Parse(fixture.Get("/master/device?query=" + deviceID))["data"]!)["firmwareSHA256"]!;
        }

        void Upload(int deviceID, byte[] firmware)
        {
            // Blocks on the response and throws on any non-success status, so a rejected upload
            // fails the calling test at once.
            fixture.http.PostAsync($"/uploadFirmware/{deviceID}/", new ByteArrayContent(firmware)).Result.EnsureSuccessStatusCode();
        }

        [Fact]
        public void FirmwareReachesTheDevice()
        {
            byte[] firmware = RandomNumberGenerator.GetBytes(10000);
            Upload(1, firmware);
            // Convert.ToHexString yields uppercase hex, so the device must report its firmware
            // hash in that form for the wait to end.
            ProgramFixture.WaitUntil(() => DeviceFirmwareSHA256(1) == Convert.ToHexString(SHA256.HashData(firmware)));

            //another web page may not send firmware
            var foreignUpload = new HttpRequestMessage(HttpMethod.Post, "/uploadFirmware/1/") { Content = new ByteArrayContent(new byte[50]) };
            // An Origin header naming another site must make the upload endpoint answer 403
            // Forbidden.
            foreignUpload.Headers.Add("Origin", "http://example.com");
            Assert.Equal(HttpStatusCode.Forbidden, fixture.http.Send(foreignUpload).StatusCode);
        }

        [Fact]
        public void ZippedFirmwareReachesTheDeviceUnzipped()
        {
            byte[] firmware = RandomNumberGenerator.GetBytes(5000);
            var zip = new MemoryStream();
            // The archive is opened with leaveOpen true and disposed before ToArray, which
            // finishes writing the zip while the MemoryStream stays usable.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                archive.CreateEntry("firmware.bin").Open().Write(firmware);
            }
            Upload(2, zip.ToArray());
            ProgramFixture.WaitUntil(() => DeviceFirmwareSHA256(2) == Convert.ToHexString(SHA256.HashData(firmware)));

            //a .zip file without firmware is not uploaded as it is
            var zipWithoutFirmware = new MemoryStream();
            using (var archive = new ZipArchive(zipWithoutFirmware, ZipArchiveMode.Create, true))
            {
                archive.CreateEntry("readme.txt").Open().Write(new byte[10]);
            }
            Upload(2, zipWithoutFirmware.ToArray());
            // A non-event cannot be polled for, so the test waits 2 seconds and then checks that
            // device 2 still reports the earlier firmware hash.
            Thread.Sleep(2000);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(firmware)), DeviceFirmwareSHA256(2));
        }

        [Fact]
        public void FirmwareForAnUnknownDeviceChangesNoDevice()
        {
            // The whole device list is captured before the upload to ID 9 and must be
            // byte-for-byte the same afterwards.
            string devices = fixture.Get("/master/devices?query=");
            Upload(9, RandomNumberGenerator.GetBytes(5000));
            Thread.Sleep(2000);
            Assert.Equal(devices, fixture.Get("/master/devices?query="));
        }

        [Fact]
        public void WatchedFirmwareIsUploadedWhenWrittenAndOnDemand()
        {
            string file = Path.Combine(fixture.folder, "watched.bin");
            // The watched path is sent as a JSON string body.
            Assert.Contains("OK", fixture.Post("/setFirmwareWatcher/1/", JsonConvert.SerializeObject(file)));
            Assert.Contains(file, fixture.Get("/getFirmwareWatcherPath/1/"));
            byte[] firmware = RandomNumberGenerator.GetBytes(3000);
            File.WriteAllBytes(file, firmware);
            ProgramFixture.WaitUntil(() => DeviceFirmwareSHA256(1) == Convert.ToHexString(SHA256.HashData(firmware)));

            Upload(1, new byte[100]);
            ProgramFixture.WaitUntil(() => DeviceFirmwareSHA256(1) == Convert.ToHexString(SHA256.HashData(new byte[100])));
            // The hash is checked with no wait, so the forced upload is expected to have reached
            // device 1 by the time the reply returns.
            Assert.Contains("OK", fixture.Post("/forceFirmwareWatcherUpload/1/", ""));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(firmware)), DeviceFirmwareSHA256(1));

            //a file that is gone when it is read leaves the watcher working
            File.Delete(file);
            File.WriteAllBytes(file, new byte[20]);
            File.Delete(file);
            Thread.Sleep(4000);
            byte[] newFirmware = RandomNumberGenerator.GetBytes(3000);
            File.WriteAllBytes(file, newFirmware);
            ProgramFixture.WaitUntil(() => DeviceFirmwareSHA256(1) == Convert.ToHexString(SHA256.HashData(newFirmware)));
            File.Delete(file);
            Assert.Contains("Could not find file", fixture.Post("/forceFirmwareWatcherUpload/1/", ""));
            File.WriteAllBytes(file, firmware);
            ProgramFixture.WaitUntil(() => DeviceFirmwareSHA256(1) == Convert.ToHexString(SHA256.HashData(firmware)));
            // An empty JSON string clears the watcher on device 1 so it does not act on the shared
            // folder in later tests.
            fixture.Post("/setFirmwareWatcher/1/", "\"\"");
        }

        [Fact]
        public void WatcherOnAMissingFolderIsRefused()
        {
            Assert.Contains("Directory not found", fixture.Post("/setFirmwareWatcher/2/", "\"/nonexistent/firmware.bin\""));
            // After the refusal the stored path reads as the text "null", and a forced upload
            // reports that no watcher exists.
            Assert.Contains("\"path\":\"null\"", fixture.Get("/getFirmwareWatcherPath/2/"));
            Assert.Contains("No file watcher for device", fixture.Post("/forceFirmwareWatcherUpload/2/", ""));
        }
    
        [Fact]
        public async Task SubscriptionBringsEachNewValueOfTheDevice()
        {
            // The hub path is spelled "subcriptionHub" and is used as it stands.
            await using var hub = new HubConnectionBuilder().WithUrl(new Uri(fixture.http.BaseAddress!, "/subcriptionHub")).Build();
            // Updates arrive on the connection's thread; the blocking collection lets the test
            // wait for each one with a timeout.
            var updates = new BlockingCollection<string>();
            hub.On<string, string>("SubscriptionUpdate", (name, json) => updates.Add(name + " " + json));
            await hub.StartAsync();
            ProgramFixture.WaitUntil(() => hub.InvokeAsync<bool>("IsSubscriptionServerConnected").Result);
            await hub.InvokeAsync("GetTags");
            Assert.Equal(new[] { "device/1", "device/2" }, await hub.InvokeAsync<string[]>("GetSubscriptionsWithTag", "device"));
            Assert.Empty(await hub.InvokeAsync<string[]>("GetSubscriptionsWithTag", "tracker"));

            await hub.InvokeAsync("SubscribeToDevice", "device/1");
            // Subscribing is expected to push the device's current state straight away, starting
            // with its ID.
            Assert.True(updates.TryTake(out var update, 5000));
            Assert.StartsWith("device/1 {\"ID\":1,", update);
            Upload(1, new byte[1234]);
            // Uploading 1234 bytes to device 1 must produce a further update whose firmwareSize is
            // 1234.
            Assert.True(updates.TryTake(out update, 10000));
            Assert.Contains("\"firmwareSize\":1234,", update);

            await hub.InvokeAsync("ClearSubscriptions");
            Upload(1, new byte[10]);
            ProgramFixture.WaitUntil(() => DeviceFirmwareSHA256(1) == Convert.ToHexString(SHA256.HashData(new byte[10])));
            // After ClearSubscriptions the firmware change is confirmed through the HTTP hash
            // first, so the absence of any update within 1 second means none was sent rather than
            // that one is still pending.
            Assert.False(updates.TryTake(out _, 1000));
        }
    }
}
