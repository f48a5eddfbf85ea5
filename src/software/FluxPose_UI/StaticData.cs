/*
 * Holds the UI's process-wide shared state: the current settings and the single communicator used
 * to talk to the master. Settings are public fields persisted as indented JSON in UI_settings.json
 * in the working directory. LoadUISettings must run before UISettingsCurrent is read, or the
 * initializer defaults are seen. Endpoints replace UISettingsCurrent wholesale, so code sees new
 * settings only by reading the field again.
 */
using System;
using System.Collections.Generic;

namespace FluxPose_UI
{
    public static class StaticData
    {
        public class UISettings
        {
            public bool ShowDevOptionsInUI = false;

            #region Master
            public bool ShowMasterConsole = true;
            public bool StartMasterOnStart = true;
            public bool RestartMasterOnStart = true;
            public bool StopMasterOnExit = true;

            public bool ListenOnlyOnLocalhost = true;

            public bool EnableMasterWiresharkAdapter = false;
            public bool WaitForWiresharkAdapterConnection = false;
            #endregion
            #region Beginner/advanced
            //default 
            public string easyAdvancedMode = "ezMode";
            #endregion
            #region Firmware 
            /// <summary>
            /// Maps a device ID to the firmware file path watched for it; Newtonsoft writes the
            /// uint keys as JSON property names.
            /// </summary>
            public Dictionary<uint, string> firmwareWatcherPaths = new Dictionary<uint, string>();
            #endregion

            public static UISettings DefaultSettings()
            {
                return new UISettings();
            }

            public static UISettings LoadOrDefault()
            {
                if (System.IO.File.Exists("UI_settings.json"))
                {
                    // Fields absent from the file keep their initializer values, because
                    // Newtonsoft fills a newly constructed object. A file holding just null yields
                    // null and is replaced by saved defaults. Malformed JSON throws here and is
                    // handled by LoadUISettings.
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<UISettings>(System.IO.File.ReadAllText("UI_settings.json"));
                    if (settings == null)
                    {
                        var defaultSettings = DefaultSettings();
                        defaultSettings.Save();
                        return defaultSettings;
                    }
                    return settings;
                }
                else
                {
                    var defaultSettings = DefaultSettings();
                    defaultSettings.Save();
                    return defaultSettings;
                }
            }

            public void Save()
            {
                Console.WriteLine("Saving UI settings...");
                try
                {
                    // Failures are only logged, so callers cannot tell whether the file was
                    // written.
                    System.IO.File.WriteAllText("UI_settings.json", Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error saving UI settings: " + e.Message);
                }
            }
        }

        public static UISettings UISettingsCurrent = new UISettings();
        public static UIMasterCommunicator communicator = new UIMasterCommunicator();

        public static void LoadUISettings()
        {
            try
            {
                UISettingsCurrent = UISettings.LoadOrDefault();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error loading UI settings: " + e.Message + ". Reverting to defaults.");
                // Defaults are saved over the unreadable file, so the next start loads them.
                UISettingsCurrent = UISettings.DefaultSettings();
                UISettingsCurrent.Save();
            }
        }
    }
}
