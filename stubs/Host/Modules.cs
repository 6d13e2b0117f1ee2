// Stand-in for the host editor's platform module interfaces (UnityEditor.Modules): what the host
// asks of a platform extension.
using UnityEditor;

namespace UnityEditor.Modules
{
    public interface IBuildPostprocessor
    {
        void PostProcess(BuildTarget target, BuildOptions options, string installPath, string stagingAreaData, string stagingArea, string playerPackage, string stagingAreaDataManaged, RuntimeClassRegistry usedClassRegistry);
    }

    public interface ISettingEditorExtension
    {
        void OnEnable(PlayerSettingsEditor settingsEditor);
        void PublishSectionGUI(float h, float kLabelFloatMinW, float kLabelFloatMaxW);
        bool SupportsOrientation();
        void SplashSectionGUI();
    }

    public interface IPlatformSupportModule
    {
        IBuildPostprocessor CreateBuildPostprocessor();
        ISettingEditorExtension CreateSettingsEditorExtension();
    }

    public class DefaultPlayerSettingsEditorExtension : ISettingEditorExtension
    {
        public virtual void OnEnable(PlayerSettingsEditor settingsEditor)
        {
        }

        public virtual void PublishSectionGUI(float h, float kLabelFloatMinW, float kLabelFloatMaxW)
        {
        }

        public virtual bool SupportsOrientation()
        {
            return true;
        }

        public virtual void SplashSectionGUI()
        {
        }
    }
}
