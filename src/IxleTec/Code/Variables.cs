/*
 * Holds the Google Maps API key constants used for the Android and iOS builds.
 */
namespace IxleTec.Code
{
    internal static class Variables
    {
        public const string GOOGLE_MAPS_ANDROID_API_KEY      = "YOUR_GOOGLE_MAPS_ANDROID_API_KEY";
        public const string GOOGLE_MAPS_IOS_API_KEY           = "YOUR_GOOGLE_MAPS_IOS_API_KEY";

    }
}
