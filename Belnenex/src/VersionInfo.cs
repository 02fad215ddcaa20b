/*
 * Version values are set once in the static constructor: AppBuild starts at 1 and gains 12, giving
 * VersionNumber "1.0.13".
 */
namespace Belnenex
{
    public partial class VersionInfo
    {
        public static readonly string VersionNumber;
        public static int AppBuild = 1;
        public static readonly string VersionString;

        public readonly bool IsDebugBuild = false;

        static VersionInfo()
        {
            AppBuild += 12;
            VersionNumber = "1.0." + AppBuild + "";
            // Changing AppBuild later does not update these strings.
            VersionString = "Message Service v" + VersionNumber.ToString();
        }
    }
}
