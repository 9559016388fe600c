/*
 * Holds fixed version, name and folder strings as compile-time constants for other code.
 */
using UnityEngine;

namespace WebGLPublisher
{
    public static class PluginVersion
    {
        public const string VERSION = "1.4.6";
        public const string PLUGIN_NAME = "IxmeRen ARBox";
        public const string FOLDER_NAME = "SeltaLin";
    }
}
