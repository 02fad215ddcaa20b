/*
 * Three optimization kinds; Action is first, so it is zero and the default value.
 */
namespace Belnenex
{
    public enum OptimizationType
    {
        Action,
        Setting,
        Upgrade
    }
}
