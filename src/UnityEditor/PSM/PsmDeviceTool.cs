using System.Collections.Generic;
using System.Diagnostics;
using UnityEditor.Utils;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UnityEditor.PSM
{
    /// <summary>
    /// Runs the SDK's device tool (PsmDeviceForUnity.exe), which talks to the attached devices
    /// through its server.
    /// </summary>
    internal static class PsmDeviceTool
    {
        public static string Run(string[] args, Command.WaitingForProcessToExit waitingForProcessToExit, string errorMsg, string[] argMask)
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = PsmTools.GetInstanceOrThrowException().DeviceTool;
            startInfo.Arguments = string.Join(" ", args);
            startInfo.CreateNoWindow = true;

            return Command.Run(startInfo, waitingForProcessToExit, errorMsg, argMask);
        }

        /// <summary>
        /// The ids of the attached devices. A failure of the tool throws UnityException; when
        /// forDialog is true, its Data holds the "title" and "message" to show the user.
        /// </summary>
        public static List<string> Devices(Command.WaitingForProcessToExit waitingForProcessToExit, bool forDialog)
        {
            string listed;
            try
            {
                listed = Run(new string[] { "-list_devices" }, waitingForProcessToExit, "Unable to list PSM devices", null);
            }
            catch (CommandInvokationFailure e)
            {
                var error = new UnityException(e.Message);
                if (forDialog)
                {
                    error.Data["title"] = "Unable to list PSM devices";
                    error.Data["message"] = e.Message;
                }
                throw error;
            }

            var devices = new List<string>();
            foreach (var line in listed.Split(new char[] { '\r', '\n' }))
            {
                if (line.Trim().Length > 0)
                    devices.Add(line.Trim());
            }
            return devices;
        }

        public static bool IsServerRunning()
        {
            return Run(new string[] { "-server_status" }, null, "Unable to query the PSM device server", null).Trim() == "running";
        }

        public static void StartServer(Command.WaitingForProcessToExit waitingForProcessToExit)
        {
            Debug.Log(Run(new string[] { "-start_server" }, waitingForProcessToExit, "Unable to start the PSM device server", null));
        }
    }
}
