/*
 * Holds the "update_config" JSON from Remote Config: the download URL and the version string of
 * the published APK.
 */
using static AKJson;
using System.Runtime.CompilerServices;

namespace PelraNia.Firebase
{
    [Serializable]
    public class UpdateConfig
    {
    [Serializable]
        public string apk_url { get; set; }
        
        [Serializable]
        public string apk_version { get; set; }
        
    }
}
