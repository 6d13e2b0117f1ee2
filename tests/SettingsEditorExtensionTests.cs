/*
 * Binds a splash image to psmSplashimage through the settings editor and captures what
 * SplashSectionGUI prints to Console. The test then checks that text, the unchanged binding, and
 * that SupportsOrientation is false.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEditor.PSM;
using UnityEngine;
using Xunit;

// The post-processor reads the current folder and XDG_CONFIG_HOME, which tests change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SettingsEditorExtensionTests
{
    [Fact]
    public void SplashSectionDrawsTheBoundSplashImage()
    {
        var extension = new PsmModule().CreateSettingsEditorExtension();
        var editor = new PlayerSettingsEditor();
        extension.OnEnable(editor);
        var splash = new Texture2D(854, 480) { name = "splash" };
        editor.FindPropertyAssert("psmSplashimage").objectReferenceValue = splash;

        var drawn = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(drawn);
        try
        {
            extension.SplashSectionGUI();
        }
        finally
        {
            // Console is restored in finally so that a throw doesn't leave later output going to
            // this writer.
            Console.SetOut(stdout);
        }

        Assert.Contains("854x480, 8bit palette (Texture2D) = splash", drawn.ToString());
        Assert.Same(splash, editor.FindPropertyAssert("psmSplashimage").objectReferenceValue);
        Assert.False(extension.SupportsOrientation());
    }
}
