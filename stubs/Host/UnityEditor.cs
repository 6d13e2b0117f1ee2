// Stand-in for the host editor (UnityEditor): build settings, preferences, dialogs, file
// operations and a headless GUI that prints what it draws. Nobody sits at it, so dialogs and
// progress bars are printed and answered as design.md says.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace UnityEditor
{
    public enum BuildTarget
    {
        PSM = 31
    }

    [Flags]
    public enum BuildOptions
    {
        None = 0,
        Development = 1,
        AutoRunPlayer = 4,
        InstallInBuildFolder = 64
    }

    public enum PSMBuildSubtarget
    {
        Development,
        Staging,
        Master
    }

    public class RuntimeClassRegistry
    {
    }

    public static class EditorUserBuildSettings
    {
        public static PSMBuildSubtarget psmBuildSubtarget { get; set; }
    }

    public static class PlayerSettings
    {
        public static string productName { get; set; }
    }

    public static class EditorPrefs
    {
        // The preference store is the environment here.
        public static string GetString(string key)
        {
            return Environment.GetEnvironmentVariable(key) ?? string.Empty;
        }
    }

    public static class EditorUtility
    {
        public static bool DisplayDialog(string title, string message, string ok)
        {
            // Prints and returns true at once; Unity's dialog blocks until the user closes it.
            Console.WriteLine("[Dialog] " + title + ": " + message + " [" + ok + "]");
            return true;
        }

        // Nobody is there to press the first button, so the second is taken.
        public static bool DisplayDialog(string title, string message, string ok, string cancel)
        {
            Console.WriteLine("[Dialog] " + title + ": " + message + " [" + ok + "/" + cancel + "] -> " + cancel);
            return false;
        }

        /// <summary>
        /// Always returns false, so callers never see a cancel; Unity returns true once the user
        /// presses Cancel.
        /// </summary>
        public static bool DisplayCancelableProgressBar(string title, string info, float progress)
        {
            Console.WriteLine(string.Format("[Progress {0:0%}] {1}: {2}", progress, title, info));
            return false;
        }

        public static void ClearProgressBar()
        {
        }
    }

    public static class FileUtil
    {
        public static void CopyFileOrDirectory(string source, string dest)
        {
            MakeParent(dest);
            if (Directory.Exists(source))
            {
                Directory.CreateDirectory(dest);
                foreach (var entry in Directory.GetFileSystemEntries(source))
                    CopyFileOrDirectory(entry, Path.Combine(dest, Path.GetFileName(entry)));
            }
            else
            {
                File.Copy(source, dest, true);
            }
        }

        public static void MoveFileOrDirectory(string source, string dest)
        {
            MakeParent(dest);
            if (Directory.Exists(source))
                Directory.Move(source, dest);
            else
                File.Move(source, dest);
        }

        /// <summary>
        /// Returns nothing here, while Unity's version returns a bool telling whether the delete
        /// succeeded.
        /// </summary>
        public static void DeleteFileOrDirectory(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else if (File.Exists(path))
                File.Delete(path);
        }

        static void MakeParent(string path)
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(parent);
        }
    }

    public static class PostprocessBuildPlayer
    {
        public static void InstallStreamingAssets(string stagingAreaDataPath)
        {
            const string streamingAssets = "Assets/StreamingAssets";
            if (Directory.Exists(streamingAssets))
                FileUtil.CopyFileOrDirectory(streamingAssets, Path.Combine(stagingAreaDataPath, "Raw"));
        }
    }

    public static class Unsupported
    {
        public static string GetBaseUnityDeveloperFolder()
        {
            return Directory.GetCurrentDirectory();
        }
    }

    public class SerializedProperty
    {
        public string name;
        public UnityEngine.Object objectReferenceValue;
    }

    public class PlayerSettingsEditor
    {
        readonly Dictionary<string, SerializedProperty> m_Properties = new Dictionary<string, SerializedProperty>();

        public SerializedProperty FindPropertyAssert(string name)
        {
            SerializedProperty property;
            if (!m_Properties.TryGetValue(name, out property))
            {
                property = new SerializedProperty { name = name };
                m_Properties[name] = property;
            }
            return property;
        }
    }

    public static class EditorGUIUtility
    {
        public static GUIContent TextContent(string text)
        {
            return new GUIContent(text);
        }
    }

    public static class EditorGUILayout
    {
        /// <summary>
        /// Prints the field and returns obj as given, whereas Unity returns whatever object the
        /// user picked.
        /// </summary>
        public static UnityEngine.Object ObjectField(GUIContent label, UnityEngine.Object obj, Type objType, bool allowSceneObjects)
        {
            Console.WriteLine(string.Format("[ObjectField] {0} ({1}) = {2}", label.text, objType.Name, obj == null ? "None" : obj.name));
            return obj;
        }

        public static void Space()
        {
            Console.WriteLine();
        }
    }
}
