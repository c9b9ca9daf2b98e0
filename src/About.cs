/*
 * Holds the package version text and writes the version number to the log once at startup through
 * the support library's logger.
 */
using UnityEngine;
using AudioStreamSupport;

namespace AudioStreamIce
{
    public static class About
    {
        public static string versionNumber = "1.3.1";
        public static string versionString = "AudioStreamIce v " + versionNumber + " © 2022-2023 Jordan Sample";

        [RuntimeInitializeOnLoadMethod]
        public static void LogInitInfo()
        {
            Log.LOG(LogLevel.INFO, LogLevel.INFO, null, "AudioStreamIce {0}", versionNumber);
        }
    }
}
