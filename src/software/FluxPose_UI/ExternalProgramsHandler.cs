/*
 * Starts, detects and stops the separate master process for the UI, steered by the flags in
 * StaticData.UISettingsCurrent. DoMasterInitializationFlow runs at startup and either kills and
 * relaunches the master, launches it only when absent, or does nothing. DoMasterExitFlow runs at
 * shutdown. A process counts as the master purely by matching MasterProcessName, so any running
 * process with that name is treated as the master.
 */
using System;

namespace FluxPose_UI
{
    public static class ExternalProgramsHandler
    {
        public static readonly string MasterProcessName = "FluxPose_Master";

        public static void OpenMaster()
        {
            var processStartInfo = new System.Diagnostics.ProcessStartInfo();
            if (OperatingSystem.IsWindows())
            {
                processStartInfo.FileName = MasterProcessName + ".exe";
                // The UI's own process ID is passed as -uiPID, e.g. "-uiPID=4321", and the
                // optional flags below are appended after it with a leading space.
                processStartInfo.Arguments = "-uiPID=" + System.Diagnostics.Process.GetCurrentProcess().Id;
            }
            else
            {
                // Outside Windows the master runs through the dotnet host with its .dll as the
                // first argument, so the PID and flags follow the dll name.
                processStartInfo.FileName = "dotnet";
                processStartInfo.Arguments = MasterProcessName + ".dll -uiPID=" + System.Diagnostics.Process.GetCurrentProcess().Id;
            }

            if (StaticData.UISettingsCurrent.ListenOnlyOnLocalhost)
                processStartInfo.Arguments += " -localhost";
            if (StaticData.UISettingsCurrent.EnableMasterWiresharkAdapter)
                processStartInfo.Arguments += " -wiresharkAdapterEnabled";
            if (StaticData.UISettingsCurrent.WaitForWiresharkAdapterConnection)
                processStartInfo.Arguments += " -wiresharkAdapterWaitForConnection";
            if (StaticData.UISettingsCurrent.ShowMasterConsole)
                processStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            else
                processStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

            processStartInfo.UseShellExecute = true;
            // The returned Process is discarded, so the master is neither tracked nor awaited.
            System.Diagnostics.Process.Start(processStartInfo);
        }

        public static void CloseMasterIfRunning()
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(MasterProcessName);
            foreach (var process in processes)
            {
                // Every process with the master's name is killed, not only one this UI started.
                process.Kill();
            }
        }

        public static void DoMasterInitializationFlow(bool noTouchMaster = false)
        {
            // With restart on, any running master is killed first and then relaunched only if
            // StartMasterOnStart is set; e.g. Restart=true with Start=false leaves no master
            // running.
            if (StaticData.UISettingsCurrent.RestartMasterOnStart == true)
            {
                CloseMasterIfRunning();
                if (StaticData.UISettingsCurrent.StartMasterOnStart == true)
                {
                    OpenMaster();
                }
            }
            else if (StaticData.UISettingsCurrent.StartMasterOnStart == true && IsMasterRunning() == false)
            {
                // Without restart, a master is launched only when none is running, so an existing
                // instance is kept as it is.
                OpenMaster();
            }
        }

        public static bool IsMasterRunning()
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(MasterProcessName);
            return processes.Length > 0;
        }

        public static void DoMasterExitFlow()
        {
            if (StaticData.UISettingsCurrent.StopMasterOnExit == true)
            {
                CloseMasterIfRunning();
            }
        }
    }
}
