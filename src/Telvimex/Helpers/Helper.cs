/*
 * Static helpers for trace logging under a tag, the OS version unpacked from the device-family
 * version string, a recursive visual-tree search by type, and checks for API contracts and
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Windows.Foundation.Metadata;
using Windows.System.Profile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

namespace Telvimex.Helpers
{
    public static class Helper
    {
        public static void Write(string tag, object message) => Trace.WriteLine(message, tag);

        /// <summary>The OS version, unpacked from the device family version.</summary>
        public static Version OSVersion()
        {
            // The string is a decimal ulong that packs four 16-bit parts, from major in the top
            // bits down to revision.
            var v = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
            // E.g. 0x000A00004A610000 unpacks to 10, 0, 0x4A61 = 19041 and 0, giving 10.0.19041.0.
            return new Version((int)(v >> 48), (int)(v >> 32 & 0xFFFF), (int)(v >> 16 & 0xFFFF), (int)(v & 0xFFFF));
        }

        /// <summary>All descendants of element of type T, depth first.</summary>
        public static IEnumerable<T> FindChildren<T>(DependencyObject element)
        {
            // Each child is yielded before its own descendants, so the order is pre-order depth
            // first, and element itself is never yielded.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var c = VisualTreeHelper.GetChild(element, i);
                if (c is T t)
                {
                    yield return t;
                }
                // Recursion continues into every child, matching or not, so a match nested under
                // another match is found as well.
                foreach (var d in FindChildren<T>(c))
                {
                    yield return d;
                }
            }
        }
    }

    public static class ApiInformationHelper
    {
        public static bool IsAnniversaryUpdate() => ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 3);

        public static bool SupportsSphericalVideoProjection => ApiInformation.IsPropertyPresent("Windows.Media.Playback.MediaPlaybackSession", "SphericalVideoProjection");

        public static bool IsRequiresPointerAvailable() => ApiInformation.IsPropertyPresent("Windows.UI.Xaml.Controls.Control", "RequiresPointer");
    }
}
