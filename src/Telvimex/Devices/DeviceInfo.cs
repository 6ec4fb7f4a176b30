/*
 * Maps the platform's device-family string to one of three families, where any family other than
 * mobile or Xbox counts as desktop.
 */
using Windows.System.Profile;

namespace Telvimex.Devices
{
    public enum DeviceFamily { Desktop, Mobile, Xbox }

    public class DeviceInfo
    {
        public DeviceFamily DeviceFamily { get; private set; }

        /// <summary>
        /// A new object is built on each call, with no caching of the result.
        /// </summary>
        public static DeviceInfo GetForCurrentDevice() => new DeviceInfo
        {
            DeviceFamily = AnalyticsInfo.VersionInfo.DeviceFamily switch
            {
                "Windows.Mobile" => DeviceFamily.Mobile,
                "Windows.Xbox" => DeviceFamily.Xbox,
                _ => DeviceFamily.Desktop,
            }
        };
    }
}
