/*
 * Runs the build post-processor inside a fresh Workspace for each build subtarget. It checks the
 * files left in the install path, the staging area and the device folder, and the lines printed to
 * the captured log. Each test calls Build once or more and reads its results before Dispose
 * deletes the temp root. Tests that build more than once delete and remake the staging area in
 * between, so each build starts from the same five Data files.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEditor;
using Xunit;

public class BuildJobTests
{
    [Fact]
    public void DevelopmentBuildMakesASignedPackage()
    {
        using (var w = new Workspace())
        {
            // The install path ends in "Game", and the package is expected beside it as Game.psdp,
            // so the last path segment becomes the package file name.
            w.Build(PSMBuildSubtarget.Development, BuildOptions.Development, Path.Combine(w.Root, "out", "Game"));

            Assert.True(File.Exists(Path.Combine(w.Root, "out", "Game.psdp")));
            // The log must name the package path inside the staging area, while the file itself is
            // checked under out/.
            Assert.Contains("psdpOut = " + Path.Combine(w.StagingArea, "Game.psdp"), w.Log.ToString());
            var unsigned = Path.Combine(w.StagingArea, "Application-unsigned", "Data");
            var signed = Path.Combine(w.StagingArea, "Application", "Data");
            // level0 keeps the text Workspace wrote in both copies, but all.shaders must differ,
            // and the edata list below marks it SignedAndEncrypted.
            Assert.Equal("data of level0", File.ReadAllText(Path.Combine(unsigned, "level0")));
            Assert.Equal("data of level0", File.ReadAllText(Path.Combine(signed, "level0")));
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(unsigned, "all.shaders")), File.ReadAllBytes(Path.Combine(signed, "all.shaders")));
            Assert.True(File.Exists(Path.Combine(w.StagingArea, "Application", "app.info")));

            // The edata list: DLLs, shader packs and the two built-in resource files are
            // SignedAndEncrypted, the rest Plain.
            var list = File.ReadAllLines(Path.Combine(w.StagingArea, "edata_list.txt")).OrderBy(l => l, System.StringComparer.Ordinal);
            // Ordinal sorting gives this order: "Managed" comes before "all" because 'M' is below
            // 'a'. "unity default resources" comes before "unity_builtin_extra" because a space is
            // below '_'.
            Assert.Equal(new[] {
                "Data/Managed/Assembly-CSharp.dll, SignedAndEncrypted", "Data/all.shaders, SignedAndEncrypted",
                "Data/level0, Plain", "Data/unity default resources, SignedAndEncrypted",
                "Data/unity_builtin_extra, SignedAndEncrypted" }, list);
        }
    }

    [Fact]
    public void BuildAndRunSetsTheKeyThenInstallsAndLaunches()
    {
        using (var w = new Workspace())
        {
            // The user's proxy goes into the device key check.
            Directory.CreateDirectory(w.AppData);
            File.WriteAllText(Path.Combine(w.AppData, "AppConfigForUnity.xml"), "<AppConfigData><proxySetting>UseProxy</proxySetting>" +
                "<saveProxyAddress>127.0.0.1</saveProxyAddress><savePort>3128</savePort></AppConfigData>");

            // The install path's last segment "My Game!" shows up on the device as "MyGame", so
            // the space and the '!' are dropped from the name.
            w.Build(PSMBuildSubtarget.Development, BuildOptions.Development | BuildOptions.AutoRunPlayer, Path.Combine(w.Root, "out", "My Game!"));

            var log = w.Log.ToString();
            // Two key-check results, 1 and 0, each come before the server/proxy line. Carriage
            // returns are stripped so either line ending matches.
            Assert.Contains("1\nserver null, proxy 127.0.0.1:3128", log.Replace("\r", ""));
            Assert.Contains("0\nserver null, proxy 127.0.0.1:3128", log.Replace("\r", ""));
            // The key is named _PSM_DEFAULT_, the project_name of the generated app.xml, not the
            // install name.
            Assert.True(File.Exists(Path.Combine(w.Device, "keys", "_PSM_DEFAULT_.ktapp")));
            Assert.True(File.Exists(Path.Combine(w.Device, "apps", "MyGame", "Application", "Data", "level0")));
            Assert.Equal("MyGame", File.ReadAllText(Path.Combine(w.Device, "running")));
            Assert.True(Directory.Exists(Path.Combine(w.StagingArea, "Application-signed")));
        }
    }

    [Fact]
    public void StagingBuildOutputsTheUnsignedApplication()
    {
        using (var w = new Workspace())
        {
            var install = Path.Combine(w.Root, "out");
            w.Build(PSMBuildSubtarget.Staging, BuildOptions.None, install);

            // This is relative to the project folder that Workspace made current.
            Assert.True(File.Exists("Assets/Plugins/PSM/app.xml"));
            Assert.Contains("valid: ", w.Log.ToString());
            Assert.Equal("data of level0", File.ReadAllText(Path.Combine(install, "Application-unsigned", "Data", "level0")));
            Assert.True(File.Exists(Path.Combine(install, "Application-unsigned", "app.info")));
            // The assert message names the top-level file that is absent.
            foreach (var top in new[] { "app.xml", "edata_list.txt", "icon_128x128.png", "splash_854x480.png" })
                Assert.True(File.Exists(Path.Combine(install, top)), top);
        }
    }

    [Fact]
    public void QABuildMakesTheRuntimePackage()
    {
        using (var w = new Workspace())
        {
            var package = Path.Combine(w.Root, "qa");
            var eur = Path.Combine(package, "EndUserRuntime");
            // The default player package is copied so that the files added next don't touch the
            // repo's copy.
            FileUtil.CopyFileOrDirectory(w.PlayerPackage, package);
            var tools = Path.Combine(Workspace.Repo, "stubs", "Sdk", "out", "tools");
            FileUtil.CopyFileOrDirectory(Path.Combine(tools, "PsmDeviceForUnity.exe"), Path.Combine(package, "Publishing Tools", "lib", "PsmDeviceForUnity.exe"));
            FileUtil.CopyFileOrDirectory(Path.Combine(tools, "psp2pubcmd.exe"), Path.Combine(package, "Publishing Tools", "bin", "psp2pubcmd.exe"));
            File.WriteAllText(Path.Combine(package, "EndUserRuntime-PCSI00010.gp4p"), "");
            // Each runtime file holds its own relative path as text, so a package entry's content
            // shows which source file it came from.
            foreach (var file in new[] { "managed-orig/mscorlib.dll", "module/libmono.suprx", "module-qa/libmono-QA.suprx", "runtime.self", "runtime.map" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(eur, file)));
                File.WriteAllText(Path.Combine(eur, file), file);
            }
            Directory.CreateDirectory(Path.Combine(eur, "sce_sys"));
            // TITLE_ID here matches the PCSI00010 part of the package name opened below.
            File.WriteAllText(Path.Combine(eur, "sce_sys", "param.sfx"), "<paramsfo><param key=\"TITLE_ID\">PCSI00010</param></paramsfo>");
            w.PlayerPackage = package;

            var install = Path.Combine(w.Root, "out");
            w.Build(PSMBuildSubtarget.Staging, BuildOptions.None, install);

            using (var pkg = ZipFile.OpenRead(Path.Combine(install, "package", "IP9100-PCSI00010_00-UNITYRUNTIME0000.pkg")))
            {
                var names = pkg.Entries.Select(e => e.FullName).ToList();
                Assert.Contains("eboot.bin", names);
                Assert.Contains("sce_sys/param.sfo", names);
                Assert.Contains("managed/mscorlib.dll", names);
                Assert.DoesNotContain("runtime.map", names);
                // The plain module name holds the QA module's content.
                Assert.Equal("module-qa/libmono-QA.suprx", new StreamReader(pkg.GetEntry("module/libmono.suprx").Open()).ReadToEnd());
            }
        }
    }

    [Fact]
    public void MasterBuildMakesTheMasterPackage()
    {
        using (var w = new Workspace())
        {
            w.Build(PSMBuildSubtarget.Master, BuildOptions.None, Path.Combine(w.Root, "out", "Game"));

            Assert.Contains("master schema valid", w.Log.ToString());
            using (var psmp = ZipFile.OpenRead(Path.Combine(w.Root, "out", "Game.psmp")))
                Assert.Contains("Data/level0", psmp.Entries.Select(e => e.FullName));
        }
    }

    [Fact]
    public void LiveDevelopmentMovesTheApplicationToTheDevAssistant()
    {
        using (var w = new Workspace())
        {
            // With no keys yet, the device is found to make them.
            w.Build(PSMBuildSubtarget.Development, BuildOptions.Development | BuildOptions.InstallInBuildFolder, Path.Combine(w.Root, "first", "Game"));
            Assert.True(File.Exists(Path.Combine(w.Root, "first", "Game.psdp")));
            Directory.Delete(w.StagingArea, true);
            w.MakeStagingArea();

            w.Build(PSMBuildSubtarget.Development, BuildOptions.Development, Path.Combine(w.Root, "out", "Game"));
            Directory.Delete(w.StagingArea, true);
            w.MakeStagingArea();

            // After a plain development build, this build also leaves the application under
            // build/PSM/DevAssistant, relative to the project folder.
            w.Build(PSMBuildSubtarget.Development, BuildOptions.Development | BuildOptions.InstallInBuildFolder, Path.Combine(w.Root, "live", "Game"));

            Assert.True(File.Exists(Path.Combine(w.Root, "live", "Game.psdp")));
            Assert.Equal("data of level0", File.ReadAllText("build/PSM/DevAssistant/Application/Data/level0"));
        }
    }
}
