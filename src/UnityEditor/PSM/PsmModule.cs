using UnityEditor.Modules;

namespace UnityEditor.PSM
{
    /// <summary>
    /// The start: the host editor loads this module for the PSM target and gets from it the build
    /// post-processor and the player-settings section.
    /// </summary>
    internal class PsmModule : IPlatformSupportModule
    {
        public IBuildPostprocessor CreateBuildPostprocessor()
        {
            return new PostProcessPSM();
        }

        public ISettingEditorExtension CreateSettingsEditorExtension()
        {
            return new SettingsEditorExtension();
        }
    }
}
