/*
 * Editor extension for this platform's player settings. OnEnable binds the splash image property,
 * and SplashSectionGUI draws an object field for it. The publish section draws nothing, and
 * orientation is reported as unsupported.
 */
using UnityEngine;
using UnityEditor;
using UnityEditor.Modules;

namespace UnityEditor.PSM
{
    internal class SettingsEditorExtension : DefaultPlayerSettingsEditorExtension
    {
        SerializedProperty m_EnableHWStatistics;
        SerializedProperty m_CameraPermissions;
        SerializedProperty m_GPSPermissions;
        SerializedProperty m_DeviceIDPermissions;
        SerializedProperty m_MicrophonePermissions;
        SerializedProperty m_GamepadSupport;
        SerializedProperty m_SplashScreen;

        public override void OnEnable(PlayerSettingsEditor settingsEditor)
        {
            m_SplashScreen = settingsEditor.FindPropertyAssert("psmSplashimage");
        }

        public override void PublishSectionGUI(float h, float kLabelFloatMinW, float kLabelFloatMaxW)
        {
        }

        public override bool SupportsOrientation()
        {
            return false;
        }

        public override void SplashSectionGUI()
        {
            // Relies on OnEnable having run first, since m_SplashScreen is otherwise null. Passing
            // false for scene objects limits the choice to Texture2D assets, and the picked value
            // is written back to the serialized property.
            m_SplashScreen.objectReferenceValue = EditorGUILayout.ObjectField(EditorGUIUtility.TextContent("854x480, 8bit palette"), m_SplashScreen.objectReferenceValue, typeof(UnityEngine.Texture2D), false);
            EditorGUILayout.Space();
        }

    }
}
