// Stand-in for the host editor's engine types (UnityEngine) that src/ uses: plain behaviour,
// no engine behind it.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        WindowsEditor,
        LinuxEditor
    }

    public static class Application
    {
        public static RuntimePlatform platform
        {
            get
            {
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32NT: return RuntimePlatform.WindowsEditor;
                    case PlatformID.MacOSX: return RuntimePlatform.OSXEditor;
                    default: return RuntimePlatform.LinuxEditor;
                }
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) {}
    }

    public class Object
    {
        public string name;
    }

    public class Texture2D : Object
    {
        public int width;
        public int height;

        /// <summary>
        /// Keeps only the size and no pixel data; Unity's Texture2D exposes width and height as
        /// read-only properties.
        /// </summary>
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }
}
