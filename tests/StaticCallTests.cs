/*
 * Calls PostProcessPSM's static entry points and PsmModule inside a Workspace. It checks the files
 * and log lines they leave, and the exceptions for an absent device and for a mismatched or unset
 * SDK.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEditor.PSM;
using UnityEngine;
using Xunit;

public class StaticCallTests
{
    [Fact]
    public void OpenPublishingUtilityGeneratesAndLoadsTheAppXml()
    {
        using (var w = new Workspace())
        {
            PostProcessPSM.OpenPublishingUtility();

            Assert.Contains("project_name=\"_PSM_DEFAULT_\"", File.ReadAllText("Assets/Plugins/PSM/app.xml"));
            Assert.Contains("loaded " + Path.GetFullPath("Assets/Plugins/PSM/app.xml"), w.Log.ToString());
        }
    }

    [Fact]
    public void RegenerateKeysMakesTheKeysAnew()
    {
        using (var w = new Workspace())
        {
            PostProcessPSM.RegenerateKeys("Game");
            var serial = File.ReadAllText(Path.Combine(w.Device, "serial"));
            // The key path is built from the serial written in the device folder.
            var key = Path.Combine(w.AppData, "TargetAppsKey", "Game", serial + ".ktapp");
            var first = File.ReadAllText(key);

            PostProcessPSM.RegenerateKeys("Game");

            // A second call writes new key content to the same path.
            Assert.NotEqual(first, File.ReadAllText(key));
            Assert.True(File.Exists(Path.Combine(w.AppData, "HostAppsKey", "Game.khapp")));
            Assert.True(File.Exists(Path.Combine(w.AppData, "DeviceSeed", serial + ".seed")));
        }
    }

    [Fact]
    public void CompileMetadataIgnoreImageNeedsNoImages()
    {
        using (var w = new Workspace())
        {
            File.Copy(Path.Combine(w.PlayerPackage, "Resources", "app.xml"), "app.xml");

            PostProcessPSM.CompileMetadataIgnoreImage("app.xml", "out/app.info");

            // Contains over lines means one whole line must read project_name=_PSM_DEFAULT_.
            Assert.Contains("project_name=_PSM_DEFAULT_", File.ReadAllLines("out/app.info"));
        }
    }

    [Fact]
    public void NoDeviceEndsInAnExceptionAfterTheDialog()
    {
        using (var w = new Workspace())
        {
            // PSM_DEVICE still names this now-deleted folder.
            Directory.Delete(w.Device);

            var e = Assert.Throws<UnityException>(() =>
                w.Build(PSMBuildSubtarget.Development, BuildOptions.Development, Path.Combine(w.Root, "out", "Game")));

            Assert.StartsWith("Couldn't find a PSM device", e.Message);
            // The dialog is logged before the exception is thrown.
            Assert.Contains("[Dialog] No PSM device found!", w.Log.ToString());
        }
    }

    [Fact]
    public void TheModuleNeedsTheSdkAndItsToolsVersion()
    {
        using (var w = new Workspace())
        {
            var sdk = Path.Combine(w.Root, "sdk");
            FileUtil.CopyFileOrDirectory(Environment.GetEnvironmentVariable("PSM_SDK"), sdk);
            File.WriteAllText(Path.Combine(sdk, "tools", "version.txt"), "1.1.0.3");
            Environment.SetEnvironmentVariable("PSM_SDK", sdk);
            var old = Assert.Throws<UnityException>(() => new PsmModule().CreateBuildPostprocessor());
            Assert.StartsWith("UnityForPSM version mismatch!", old.Message);

            // Unsetting PSM_SDK carries into later tests until the next Workspace sets it again.
            Environment.SetEnvironmentVariable("PSM_SDK", null);
            var none = Assert.Throws<UnityException>(() => new PsmModule().CreateBuildPostprocessor());
            Assert.Contains("PSM_SDK", none.Message);
        }
    }
}
