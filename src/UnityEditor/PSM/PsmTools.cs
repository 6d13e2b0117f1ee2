using System;
using System.IO;
using UnityEngine;

namespace UnityEditor.PSM
{
    /// <summary>
    /// Finds the installed PSM SDK through the PSM_SDK setting, and the tools in its tools folder.
    /// </summary>
    internal class PsmTools
    {
        const string SdkSetting = "PSM_SDK";

        PsmTools(string sdkRootDir)
        {
            SDKRootDir = Path.GetFullPath(sdkRootDir);
        }

        public string SDKRootDir { get; private set; }

        public string ToolsDir
        {
            get { return Path.Combine(SDKRootDir, "tools"); }
        }

        public string DeviceTool
        {
            get { return Path.Combine(ToolsDir, "PsmDeviceForUnity.exe"); }
        }

        public string PublishingUtility
        {
            get { return Path.Combine(ToolsDir, "PublishingUtility.exe"); }
        }

        // Null when the setting is empty or names no folder.
        public static PsmTools GetInstance()
        {
            var sdkRootDir = Environment.GetEnvironmentVariable(SdkSetting);
            if (string.IsNullOrEmpty(sdkRootDir) || !Directory.Exists(sdkRootDir))
                return null;
            return new PsmTools(sdkRootDir);
        }

        public static PsmTools GetInstanceOrThrowException()
        {
            var tools = GetInstance();
            if (tools == null)
                throw new UnityException("PSM SDK not found. Set " + SdkSetting + " to the folder where the PSM Tool Set for Unity is installed.");
            return tools;
        }

        // The four-part version of the installed tools, as the SDK's tools/version.txt gives it.
        public string ToolsVersion()
        {
            return File.ReadAllText(Path.Combine(ToolsDir, "version.txt")).Trim();
        }

        public void DumpDiagnostics()
        {
            Debug.Log("PSM SDK: " + SDKRootDir);
            Debug.Log("PSM device tool: " + DeviceTool);
            Debug.Log("PSM publishing utility: " + PublishingUtility);
            Debug.Log("PSM tools version: " + ToolsVersion());
        }
    }
}
