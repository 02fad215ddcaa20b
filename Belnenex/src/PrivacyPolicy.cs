/*
 * Three policy levels; None is zero and so is the default value.
 */
namespace Belnenex
{
    public enum PrivacyPolicy
    {
        None,
        Restricted,
        Open
    }
}
