/*
 * The constructor makes the folders, switches the current folder, points XDG_CONFIG_HOME, PSM_SDK
 * and PSM_DEVICE into Root, fills staging, then redirects Console. Dispose undoes the redirect and
 * the folder switch before deleting Root, because the current folder lies inside it.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEditor.PSM;

// A project folder as the current folder, a staging area with a few Data files, the user's
// application data, the SDK stand-in and an attached stand-in device, all in a new temp folder.
// What the code prints is kept in Log.
sealed class Workspace : IDisposable
{
    public static readonly string Repo = FindRepo();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "psm-" + Path.GetRandomFileName());
    public readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// This is settable, so a test can swap in another package before Build.
    /// </summary>
    public string PlayerPackage = Path.Combine(Repo, "stubs", "PlayerPackage");
    /// <summary>
    /// The current folder is captured at construction, before it is changed, for Dispose to
    /// restore.
    /// </summary>
    readonly string m_OldDirectory = Directory.GetCurrentDirectory();
    readonly TextWriter m_OldOut = Console.Out;

    public Workspace()
    {
        Directory.CreateDirectory(Path.Combine(Root, "project"));
        Directory.CreateDirectory(Device);
        Directory.SetCurrentDirectory(Path.Combine(Root, "project"));
        // AppData resolves under this folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("PSM_SDK", Path.Combine(Repo, "stubs", "Sdk", "out"));
        Environment.SetEnvironmentVariable("PSM_DEVICE", Device);
        MakeStagingArea();
        Console.SetOut(Log);
    }

    public string StagingArea { get { return Path.Combine(Root, "staging"); } }
    public string Device { get { return Path.Combine(Root, "device0"); } }
    public string AppData { get { return Path.Combine(Root, "config", "SCE", "PSM Publishing Utility"); } }

    public void MakeStagingArea()
    {
        // Each file holds "data of " plus its name, which tests compare against the copies.
        foreach (var file in new[] { "Managed/Assembly-CSharp.dll", "level0", "unity default resources", "unity_builtin_extra", "all.shaders" })
        {
            var path = Path.Combine(StagingArea, "Data", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "data of " + file);
        }
    }

    public void Build(PSMBuildSubtarget subtarget, BuildOptions options, string installPath)
    {
        // The subtarget is set before the post-processor is created and run.
        EditorUserBuildSettings.psmBuildSubtarget = subtarget;
        new PsmModule().CreateBuildPostprocessor().PostProcess(BuildTarget.PSM, options, installPath,
            Path.Combine(StagingArea, "Data"), StagingArea, PlayerPackage, Path.Combine(StagingArea, "Data", "Managed"), new RuntimeClassRegistry());
    }

    public void Dispose()
    {
        Console.SetOut(m_OldOut);
        Directory.SetCurrentDirectory(m_OldDirectory);
        Directory.Delete(Root, true);
    }

    static string FindRepo()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "PSM.slnx")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }
}
