/*
 * Drives the PSM platform module from the command line, picking the job by the first argument.
 * "build" fills the build settings and calls the module's post-processor with paths under the
 * staging area. "settings" feeds a texture sized from a PNG header through the settings extension.
 * The other commands call PostProcessPSM or query published versions. Returns 0 on success, and 1
 * after printing usage or a UnityException's message; other exceptions escape Main.
 */
using System;
using System.IO;
using System.Threading;
using UnityEditor;
using UnityEditor.PSM;
using UnityEngine;

// The host's part, and no more: takes what the host editor would hand the extension from the
// command line and starts the job. See README for each command.
static class Example
{
    const string Usage = "usage: Example.exe build <Development|Staging|Master> <options, e.g. Development,AutoRunPlayer> <stagingArea> <installPath> <playerPackage> <productName>\n" +
        "       Example.exe settings <splash.png>\n" +
        "       Example.exe open-utility | regenerate-keys <name> | compile-metadata <app.xml> <app.info> | versions <version>";

    static int Main(string[] args)
    {
        try
        {
            var module = new PsmModule();
            // An empty argument list gives "", which matches no case and ends at the usage
            // message.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "build":
                    EditorUserBuildSettings.psmBuildSubtarget = (PSMBuildSubtarget)Enum.Parse(typeof(PSMBuildSubtarget), args[1]);
                    PlayerSettings.productName = args[6];
                    // BuildOptions is a flags enum, so comma-separated names combine:
                    // "Development,AutoRunPlayer" parses to 1 | 4 = 5.
                    var options = (BuildOptions)Enum.Parse(typeof(BuildOptions), args[2]);
                    var data = Path.Combine(args[3], "Data");
                    // For staging area Temp this passes install path args[4], Temp/Data, Temp,
                    // package args[5] and Temp/Data/Managed.
                    module.CreateBuildPostprocessor().PostProcess(BuildTarget.PSM, options, args[4], data, args[3], args[5],
                        Path.Combine(data, "Managed"), new RuntimeClassRegistry());
                    return 0;
                case "settings":
                    var png = File.ReadAllBytes(args[1]);
                    // A PNG stores width and height big-endian at bytes 16–19 and 20–23; reversing
                    // them lets BitConverter read them on a little-endian machine, so 00 00 03 56
                    // gives 854.
                    var splash = new Texture2D(BitConverter.ToInt32(new[] { png[19], png[18], png[17], png[16] }, 0),
                        BitConverter.ToInt32(new[] { png[23], png[22], png[21], png[20] }, 0)) { name = args[1] };
                    var editor = new PlayerSettingsEditor();
                    editor.FindPropertyAssert("psmSplashimage").objectReferenceValue = splash;
                    var settings = module.CreateSettingsEditorExtension();
                    settings.OnEnable(editor);
                    settings.SplashSectionGUI();
                    settings.PublishSectionGUI(0, 0, 0);
                    Console.WriteLine("supports orientation: " + settings.SupportsOrientation());
                    return 0;
                case "open-utility":
                    PostProcessPSM.OpenPublishingUtility();
                    return 0;
                case "regenerate-keys":
                    PostProcessPSM.RegenerateKeys(args[1]);
                    return 0;
                case "compile-metadata":
                    PostProcessPSM.CompileMetadataIgnoreImage(args[1], args[2]);
                    return 0;
                case "versions":
                    var done = new ManualResetEvent(false);
                    var versions = new PublishedVersion();
                    // The callback only releases the wait below, which blocks forever if the
                    // callback never comes.
                    versions.RequestPublishedInfo(state => done.Set());
                    done.WaitOne();
                    string previous, next;
                    var action = versions.GetSuggestedAction(args[1], out previous, out next);
                    var info = versions.GetInfo(args[1]);
                    Console.WriteLine("status: " + versions.GetStatus(args[1]));
                    Console.WriteLine("suggested action: " + action + " (previous '" + previous + "', next '" + next + "')");
                    Console.WriteLine("info: version " + info.version + ", runtime " + info.runtime + ", appver " + info.appver + ", url " + info.url);
                    return 0;
            }
            Console.Error.WriteLine(Usage);
        }
        catch (IndexOutOfRangeException)
        {
            // A missing argument, or a PNG shorter than 24 bytes, ends here.
            Console.Error.WriteLine(Usage);
        }
        catch (UnityException e)
        {
            Console.Error.WriteLine("error: " + e.Message);
        }
        return 1;
    }
}
