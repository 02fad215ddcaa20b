/*
 * Two follow privacy levels; Public is zero, so a default value means Public.
 */
namespace Belnenex
{
    public enum FollowPrivacyLevel
    {
        Public,
        ApprovalRequired
    }
}
