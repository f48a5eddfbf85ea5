/*
 * Runs the desktop UI: a local ASP.NET Core server that serves the embedded web front end and a
 * small JSON backend, shown inside a Photino window. Main loads settings, restores firmware file
 * watchers, starts the server in the background, opens the window, connects the master
 * communicator and optionally launches the master. It then blocks until the window closes and
 * shuts down in reverse. Firmware reaches StartFirmwareUpload by three paths (an uploaded body, a
 * forced re-read, a watched file change). Progress and toast messages flow back to the page
 * through BroadcastMessageToWindows over the shared windows list.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using Photino.NET;
using System.Globalization;

using LEO_NET_Shared.MasterAdminClient;
using System.IO.Compression;
using Microsoft.AspNetCore.Mvc;

using Microsoft.Extensions.ObjectPool;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text;
using FluxPose_UI;

namespace Photino.FluxPose_UI
{
    class Program
    {
        private static ObjectPool<object> pool = new DefaultObjectPoolProvider().Create<object>();


        [STAThread]
        static void Main(string[] args)
        {
            //set c# culture to default culture
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            //if the first argument is "-noTouchMaster", don't do anything to the master
            bool noTouchMaster = args.Contains("-noTouchMaster");

            // Must run before the watcher loop and the server, because both read
            // UISettingsCurrent.
            StaticData.LoadUISettings();

            //initialize auto-uploading firmware filewatchers
            foreach (var kvp in StaticData.UISettingsCurrent.firmwareWatcherPaths)
            {
                uint deviceID = kvp.Key;
                string filePath = kvp.Value;

                // Blank entries and paths whose directory is missing are skipped but stay in the
                // settings, so they are tried again on the next start.
                if (string.IsNullOrWhiteSpace(filePath))
                    continue;

                var directory = new FileInfo(filePath).DirectoryName;
                if (!Directory.Exists(directory))
                    continue;

                //setup file watcher
                SetFirmwareFileWatcherForDevice(deviceID, filePath);
            }

            // Picks a free port and yields startUrl, which the window load and the origin check
            // both depend on.
            var server = CreateStaticFileServer(args, out string startUrl, useEmbedded: true);


            #region Backend Endpoints
            server.MapGet("/master/{*path}", (string path, string query) =>
            {
                // The path and a query-string value named query are joined into one string for the
                // master, e.g. path "devices/list" with query "id=3" gives "devices/list?id=3"; a
                // missing query leaves just "devices/list?".
                return StaticData.communicator.SendMasterBlindUIRequest(path + "?" + query);
            });
            server.MapPost("/uploadFirmware/{deviceID}/", async (uint deviceID, HttpContext context) =>
            {
                //read bytes of body
                var fileData = new byte[context.Request.ContentLength.Value];
                // The whole body is buffered to the declared Content-Length before anything else
                // happens.
                await context.Request.Body.ReadExactlyAsync(fileData, 0, fileData.Length);

                //then do upload on a background thread to avoid blocking the web UI
                _ = Task.Run(() => StartFirmwareUpload(deviceID, fileData));

                return JsonConvert.SerializeObject(new { result = "OK", error = "" });
            }).DisableAntiforgery();
            server.MapPost("/setFirmwareWatcher/{deviceID}/", async (uint deviceID, HttpContext context) =>
            {
                //get string body from req
                var streamReader = new StreamReader(context.Request.Body, Encoding.UTF8);
                var path = await streamReader.ReadToEndAsync();

                try
                {
                    // The body arrives as a JSON-encoded string, so one pair of surrounding quotes
                    // is stripped, e.g. "\"C:/fw/app.bin\"" becomes C:/fw/app.bin.
                    if (path.StartsWith("\"") && path.EndsWith("\""))
                    {
                        path = path.Substring(1, path.Length - 2);
                    }

                    // The watcher is changed before the settings are touched, so a missing
                    // directory returns an error and leaves the saved path as it was; an empty
                    // path removes both the watcher and the stored entry.
                    bool success = SetFirmwareFileWatcherForDevice(deviceID, path);
                    if (!success)
                    {
                        return JsonConvert.SerializeObject(new { result = "Error", error = "Directory not found" });
                    }

                    //save the settings
                    if (string.IsNullOrEmpty(path))
                        StaticData.UISettingsCurrent.firmwareWatcherPaths.Remove(deviceID);
                    else
                        StaticData.UISettingsCurrent.firmwareWatcherPaths[deviceID] = path;
                    StaticData.UISettingsCurrent.Save();

                    return JsonConvert.SerializeObject(new { result = "OK", error = "" });
                }
                catch (Exception ex)
                {
                    return JsonConvert.SerializeObject(new { result = "Error", error = ex.Message });
                }
            }).DisableAntiforgery();
            server.MapGet("/getFirmwareWatcherPath/{deviceID}/", (uint deviceID) =>
            {
                StaticData.UISettingsCurrent.firmwareWatcherPaths.TryGetValue(deviceID, out var path);
                // The path is serialized twice, so the client gets a JSON string inside the JSON
                // reply, and "null" when no path is stored for the device.
                return JsonConvert.SerializeObject(new { result = "OK", path = JsonConvert.SerializeObject(path) });
            });
            server.MapPost("/openWebpageInDefaultBrowser", (string url) =>
            {
                Console.WriteLine("Opening webpage in default browser: " + url);
                // Only absolute http or https URLs are opened; url is bound from the query string,
                // and anything else is logged and ignored.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    Console.WriteLine("Not a web address, not opening: " + url);
                    return;
                }
                // Shell execution hands the URL to the system's default handler for its scheme.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            });
            server.MapPost("/forceFirmwareWatcherUpload/{deviceID}/", async (uint deviceID) =>
            {
                //get file watcher to get the path and just read the file data again
                if (firmwareFileWatchers.TryGetValue(deviceID, out var watcher))
                {
                    // Events are paused so the watcher does not react while the file is read
                    // again; the finally block turns them back on whatever the outcome.
                    watcher.EnableRaisingEvents = false;
                    try
                    {
                        // Unlike /uploadFirmware, this upload runs synchronously, so the reply
                        // comes only after the upgrade ends. StartFirmwareUpload catches its own
                        // failures, so only errors from rebuilding the path from Path and Filter
                        // or from reading the file reach the catch below.
                        StartFirmwareUpload(deviceID, File.ReadAllBytes(watcher.Path + "/" + watcher.Filter));
                    }
                    catch (Exception ex)
                    {
                        return JsonConvert.SerializeObject(new { result = "Error", error = ex.Message });
                    }
                    finally
                    {
                        watcher.EnableRaisingEvents = true;
                    }
                    return JsonConvert.SerializeObject(new { result = "OK", error = "" });
                }
                else
                {
                    return JsonConvert.SerializeObject(new { result = "Error", error = "No file watcher for device" });
                }
            }).DisableAntiforgery();
            server.MapGet("/backend/{path}", (string path) =>
            {
                return JsonConvert.SerializeObject(HandleBackendRequest(path));
            });
            // Same handler behind any single leading segment, e.g. a request to
            // /settings/backend/devmode resolves like /backend/devmode.
            server.MapGet("/{_}/backend/{path}", (string path) =>
            {
                return JsonConvert.SerializeObject(HandleBackendRequest(path));
            });
            server.MapPost("/setSettings", ([FromBody] StaticData.UISettings newSettings) =>
            {
                Console.WriteLine("Setting new settings from UI...");
                // The posted object replaces the current settings wholesale and is saved;
                // IncludeFields, set in CreateStaticFileServer, is what lets System.Text.Json bind
                // the public fields of UISettings.
                StaticData.UISettingsCurrent = newSettings;
                StaticData.UISettingsCurrent.Save();


                return new { }; //success
            });
            server.MapPost("/resetSettings", () =>
            {
                Console.WriteLine("Resetting all settings to defaults...");
                // Defaults carry an empty firmwareWatcherPaths, so stored watcher paths are
                // dropped from the file; firmwareFileWatchers is not changed here.
                StaticData.UISettingsCurrent = StaticData.UISettings.DefaultSettings();
                StaticData.UISettingsCurrent.Save();

                return new { }; //success
            });
            // Clients must connect to this exact path, spelled as written.
            server.MapHub<SubscriptionHub>("/subcriptionHub");
            #endregion

            // Not awaited: the server keeps running in the background while the main thread drives
            // the window.
            server.RunAsync();

            PhotinoWindow photinoWindow = new PhotinoWindow()
            .SetLogVerbosity(0)
            .SetTitle("FluxPose")
            .SetIconFile("favicon.ico")
            .Center()
            .SetResizable(true);

            #region handle photino cache folder
            try
            {
                // Cache handling applies only on Windows; elsewhere Photino keeps its default
                // temporary files path.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    //get local appdata folder
                    string cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FluxPoseUI_Cache");

                    //setup the photino cache folder
                    string webViewCacheFolder = Path.Combine(cacheFolder, "EBWebView");

                    //create the cache folder if it doesn't exist
                    if (!Directory.Exists(cacheFolder))
                    {
                        Directory.CreateDirectory(cacheFolder);
                    }

                    photinoWindow.SetTemporaryFilesPath(cacheFolder);

                    //clear the cache if the version is different than the current version or page URL is different
                    //get the version of the exe
                    if (Directory.Exists(webViewCacheFolder))
                    {
                        bool shouldClearCache = true;

                        // The cached web view data is kept only when the master executable's file
                        // version equals the one recorded in version.txt; a missing executable
                        // always leads to clearing.
                        if (File.Exists(ExternalProgramsHandler.MasterProcessName + ".exe"))
                        {
                            string exeVersion = FileVersionInfo.GetVersionInfo(ExternalProgramsHandler.MasterProcessName + ".exe").FileVersion.ToString();
                            Console.WriteLine("Master version: " + exeVersion);
                            // version.txt sits in the cache folder, outside EBWebView, so it
                            // survives when the web view cache is deleted.
                            string cacheVersionPath = Path.Combine(photinoWindow.TemporaryFilesPath, "version.txt");

                            if (File.Exists(cacheVersionPath) && File.ReadAllText(cacheVersionPath) == exeVersion)
                            {
                                shouldClearCache = false;
                                Console.WriteLine("Cache version matches master version, not clearing cache.");
                            }
                            else
                            {
                                // The new version is recorded before deleting, so the next start
                                // with the same master keeps the cache. On a first run EBWebView
                                // does not exist yet, so no version is written and the following
                                // start clears once.
                                File.WriteAllText(cacheVersionPath, exeVersion);
                                Console.WriteLine("Cache version does not match master version, will clear cache.");
                            }
                        }
                        else
                        {
                            Console.WriteLine("Master executable not found, skipping version check and removing cache to be on the safe side");
                        }

                        if (shouldClearCache)
                        {
                            Console.WriteLine("Clearing cache folder...");
                            //delete the cache folder
                            try
                            {
                                // A failure is only logged; remaining files stay and startup
                                // continues.
                                Directory.Delete(webViewCacheFolder, true);
                            }
                            catch
                            {
                                Console.WriteLine("Error deleting cache folder, maybe some files were in use. Trying to delete files individually...");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Cache folder does not exist, no need to clear cache.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any error here is logged and startup goes on with whatever temporary path was
                // already set.
                Console.WriteLine("Error setting/clearing Photino temporary files path: " + e.Message);
            }
            #endregion

            // Registering the window before loading makes it a target of BroadcastMessageToWindows
            // from the first message on.
            windows.Add(photinoWindow);

            photinoWindow.Load(startUrl + "/index.html");


            // The communicator is connected before the master flow runs; firmware uploads and the
            // button event below use this same instance.
            StaticData.communicator.InitializeMasterCommunicator();

            // The flag is matched at any position in args, and it skips both the startup and exit
            // master flows, leaving any master process as it is.
            if (!noTouchMaster)
            {
                ExternalProgramsHandler.DoMasterInitializationFlow();
            }

            SubscriptionHub.StartSubscriberKeepAlive();
            // Each device button press is relayed to the page as a deviceButtonPress message
            // carrying the device ID.
            StaticData.communicator.OnDeviceButtonPress += (uint deviceID) =>
            {
                BroadcastMessageToWindows("deviceButtonPress",
                                    new
                                    {
                                        deviceID = deviceID,
                                    });
            };

            // Blocks the STA main thread until the user closes the window; everything after this
            // is shutdown.
            photinoWindow.WaitForClose();

            // The communicator is stopped before the exit flow may kill the master.
            StaticData.communicator.Stop();


            if (!noTouchMaster)
            {
                ExternalProgramsHandler.DoMasterExitFlow();
            }

            Console.WriteLine("Window closed.");
        }
        /// <summary>
        /// Accepts a raw firmware image or a ZIP containing one, runs a DFUUpgrade through the
        /// shared communicator, sends progress to the page and reports the outcome as toasts. Every
        /// exception is caught here and shown as an error toast, so callers never receive one.
        /// </summary>
        static void StartFirmwareUpload(uint deviceID, byte[] fileData)
        {
            try
            {
                //check if the file is a zip file
                if (fileData.Length >= 4 && fileData[0] == 0x50 && fileData[1] == 0x4B && fileData[2] == 0x03 && fileData[3] == 0x04)
                {
                    //source: https://stackoverflow.com/questions/16072709/converting-a-zip-file-represented-as-a-byte-array-to-a-file-object

                    var tempZipName = "temp_" + Random.Shared.Next() + "_" + Random.Shared.Next() + ".zip";
                    // The four bytes checked above are the ZIP local file header signature.
                    // ZipFile.OpenRead takes a path, so the archive is written to a randomly named
                    // file in the working directory, which finally deletes on success or failure.
                    try
                    {
                        File.WriteAllBytes(tempZipName, fileData);

                        using var archive = ZipFile.OpenRead(tempZipName);
                        // Exactly one entry ending in .bin or .raw is expected. None throws below
                        // and more than one makes SingleOrDefault throw; either way the error is
                        // logged, rethrown and ends as an error toast.
                        var entryToUnzip = archive.Entries.SingleOrDefault(p => p.FullName.EndsWith(".bin") || p.FullName.EndsWith(".raw"));

                        if (entryToUnzip != null)
                        {
                            using var unzippedStream = entryToUnzip.Open();
                            // The unzipped entry replaces fileData, so the rest of the method sees
                            // only the firmware image.
                            fileData = new byte[entryToUnzip.Length];
                            unzippedStream.ReadExactly(fileData);
                            Console.WriteLine("Unzipped firmware from .zip file");
                        }
                        else
                        {
                            throw new InvalidDataException("No .bin or .raw firmware file in the .zip file");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error unzipping firmware: " + e.Message);
                        throw;
                    }
                    finally
                    {
                        if (File.Exists(tempZipName))
                        {
                            File.Delete(tempZipName);
                        }
                    }
                }

                Console.WriteLine($"Uploading firmware for device {deviceID}. Size: {fileData.Length}");
                // The size is shown in whole kilobytes by integer division, e.g. 150000 bytes
                // shows as 146KB.
                ShowToastMessage(ToastMessageType.Info, "Starting firmware upload for device " + deviceID + ". " + fileData.Length / 1024 + "KB");

                // The callback forwards every progress step to the page as a
                // firmwareUploadProgress message tagged with the device ID.
                var upgrade = new DFUUpgrade(deviceID, fileData, StaticData.communicator, (step, progress) =>
                {
                    Console.WriteLine($"Upload progress {step}: {progress}");
                    BroadcastMessageToWindows("firmwareUploadProgress", new
                    {
                        deviceID = deviceID,
                        step = step,
                        progress = progress,
                    });
                });

                // PerformUpgrade runs to completion on the calling thread; its boolean result
                // picks the success or failure toast.
                if (upgrade.PerformUpgrade(true))
                {
                    Console.WriteLine("Firmware upload successful");
                    ShowToastMessage(ToastMessageType.Success, "Firmware upload successful for device " + deviceID);
                }
                else
                {
                    Console.WriteLine("Firmware upload failed");
                    ShowToastMessage(ToastMessageType.Error, "Firmware upload failed for device " + deviceID);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Firmware upload failed: " + ex.Message);
                ShowToastMessage(ToastMessageType.Error, "Firmware upload failed with exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds but does not start the web app that serves the UI files and hosts the endpoints
        /// and the SignalR hub. It returns through baseUrl the localhost address the app will
        /// listen on.
        /// </summary>
        static WebApplication CreateStaticFileServer(string[] args, out string baseUrl,
            bool useEmbedded = true, string webRootFolder = "wwwroot", int startPort = 8010, int portRange = 100)
        {

            var appBuilder = WebApplication.CreateBuilder(new WebApplicationOptions()
            {
                Args = args,
                WebRootPath = webRootFolder
            });
            appBuilder.Services.AddSignalR();

            //enable serializing public fields in System.Text.Json
            appBuilder.Services.ConfigureHttpJsonOptions(options =>
            {
                options.SerializerOptions.IncludeFields = true;
            });
            appBuilder.Logging.SetMinimumLevel(LogLevel.Warning);

            // Embedded resources under Resources/wwwroot come first in the composite provider, so
            // they win over files of the same name in the wwwroot folder on disk.
            var embeddedProvider = new ManifestEmbeddedFileProvider(Assembly.GetEntryAssembly(), "Resources/" + webRootFolder);
            var originalFileProvider = appBuilder.Environment.WebRootFileProvider;
            var fileProvider = new CompositeFileProvider(embeddedProvider, originalFileProvider);
            appBuilder.Environment.WebRootFileProvider = fileProvider;

            int port = startPort;
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // Starting at startPort, the port advances while any active TCP listener uses it, e.g.
            // with 8010 and 8011 busy the server takes 8012.
            while (ipGlobalProperties.GetActiveTcpListeners()
              .Any(x => x.Port == port) == true)
            {
                if (port > port + portRange)
                {
                    throw new SystemException($"Couldn't find open port within range {port - portRange} - {port}.");
                }
                else
                {
                    port++;
                }
            }

            // Only localhost is bound, and this exact string is also the one origin accepted
            // below.
            baseUrl = $"http://localhost:{port}";
            Console.WriteLine("Starting static file server at " + baseUrl);

            appBuilder.WebHost.UseUrls(baseUrl);
            var app = appBuilder.Build();

            //only the window's own page may send requests, not other web pages open in a browser
            string ownOrigin = baseUrl;
            app.Use(async (context, next) =>
            {
                string origin = context.Request.Headers.Origin.ToString();
                if (origin != "" && origin != ownOrigin)
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                await next();
            });

            // Files with unknown extensions are still served, as text/plain.
            app.UseStaticFiles(new StaticFileOptions
            {
                DefaultContentType = "text/plain",
                ServeUnknownFileTypes = true,
            });

            return app;
        }

        /// <summary>
        /// Targets of BroadcastMessageToWindows; Main adds the one window it creates.
        /// </summary>
        private static List<PhotinoWindow> windows = new();
        /// <summary>
        /// Answers the fixed /backend/ names with objects that the endpoints serialize with
        /// Newtonsoft. An unknown name is logged and answered with an error object, still with a
        /// success status.
        /// </summary>
        private static object? HandleBackendRequest(string url)
        {
            if (url == "isMasterConnected")
            {
                return new
                {
                    connected = StaticData.communicator.isConnected
                };
            }
            else if (url == "devmode")
            {
                return StaticData.UISettingsCurrent.ShowDevOptionsInUI;
            }
            else if (url == "settings")
            {
                return StaticData.UISettingsCurrent;
            }
            else if (url == "isVRAppRunning")
            {
                return IsAVRAppRunning();
            }

            Console.WriteLine("Unknown backend request: " + url);
            return new { error = "Unknown request" };
        }
        static bool IsAVRAppRunning()
        {
            var allowedProcessNames = new[] { "vrserver", "vrchat" };

            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                // Process names are compared case-insensitively with the two listed names, and the
                // loop returns at the first match.
                if (allowedProcessNames.Any(name => process.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        static void BroadcastMessageToWindows(string messageType, object contentObject)
        {
            foreach (var window in windows)
            {
                // Each message is one JSON envelope with messageType and contentObject fields,
                // e.g. {"messageType":"toastMessage","contentObject":{...}}.
                window.SendWebMessage(JsonConvert.SerializeObject(new { messageType = messageType, contentObject = contentObject }));
            }
        }

        /// <summary>
        /// One watcher per device ID, shared by startup, the endpoints and the watcher callback
        /// threads.
        /// </summary>
        static ConcurrentDictionary<uint, FileSystemWatcher> firmwareFileWatchers = new();
        /// <summary>
        /// An empty or whitespace path removes and disposes the device's watcher and returns true
        /// even when none existed. Otherwise the method returns false when the file's directory is
        /// missing. If the directory exists, it points a new or existing watcher at the file and
        /// returns true.
        /// </summary>
        public static bool SetFirmwareFileWatcherForDevice(uint deviceID, string path)
        {
            Console.WriteLine($"Setting firmware file watcher for device {deviceID} at path {path}");
            if (string.IsNullOrWhiteSpace(path))
            {
                Console.WriteLine("Firmware path is empty. Removing watcher.");
                if (firmwareFileWatchers.TryRemove(deviceID, out var watcher))
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                return true;
            }
            else
            {
                var fileInfo = new FileInfo(path);
                if (!Directory.Exists(fileInfo.DirectoryName))
                {
                    Console.WriteLine("Directory " + fileInfo.DirectoryName + " does not exist. Not setting watcher.");
                    return false;
                }

                // An existing watcher is reused and only retargeted below; it keeps its handlers,
                // which captured this device ID when they were created.
                var fileWatcher = firmwareFileWatchers.GetOrAdd(deviceID, (_) =>
                {
                    //setup file watcher
                    var newWatcher = new FileSystemWatcher(fileInfo.DirectoryName, fileInfo.Name);
                    //if the file changes, trigger a firmware upload
                    newWatcher.Changed += (sender, e) =>
                    {
                        // Events stay off while the handler waits 1.5 s and uploads, so further
                        // writes in that time do not start a second upload. They come back on
                        // afterwards even when reading fails, because that error is caught.
                        newWatcher.EnableRaisingEvents = false;

                        //I don't think this debounce is needed but just in case
                        Console.WriteLine("File change detected: " + e.FullPath);
                        Thread.Sleep(1500);

                        try
                        {
                            // The upload runs synchronously on the watcher's callback thread.
                            StartFirmwareUpload(deviceID, File.ReadAllBytes(e.FullPath));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error reading firmware file: " + ex.Message);
                            ShowToastMessage(ToastMessageType.Error, "Error reading firmware file: " + ex.Message);
                        }

                        newWatcher.EnableRaisingEvents = true;
                    };
                    // A newly created file with the watched name is handled the same way as a
                    // change.
                    newWatcher.Created += (sender, e) =>
                    {
                        newWatcher.EnableRaisingEvents = false;

                        Console.WriteLine("File created: " + e.FullPath);
                        Thread.Sleep(1500);

                        try
                        {
                            StartFirmwareUpload(deviceID, File.ReadAllBytes(e.FullPath));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error reading firmware file: " + ex.Message);
                            ShowToastMessage(ToastMessageType.Error, "Error reading firmware file: " + ex.Message);
                        }

                        newWatcher.EnableRaisingEvents = true;
                    };
                    newWatcher.EnableRaisingEvents = true;
                    // Change notifications are limited to last-write time changes.
                    newWatcher.NotifyFilter = NotifyFilters.LastWrite;

                    return newWatcher;
                });
                // Path and Filter are reassigned every time, so a reused watcher follows the new
                // file, e.g. a move from C:/a/fw.bin to C:/b/fw2.bin watches C:/b for fw2.bin.
                fileWatcher.Path = fileInfo.DirectoryName;
                fileWatcher.Filter = fileInfo.Name;
                return true;
            }
        }

        public enum ToastMessageType
        {
            Error,
            Success,
            Info,
        }

        public static void ShowToastMessage(ToastMessageType type, string message)
        {
            // The type travels as the enum name, e.g. Error, Success or Info.
            BroadcastMessageToWindows("toastMessage", new
            {
                type = type.ToString(),
                message = message
            });
        }
    }
}
