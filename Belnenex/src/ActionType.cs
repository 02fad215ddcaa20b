/*
 * Three action kinds, numbered from zero in declaration order, so Button is zero.
 */
namespace Belnenex
{
    public enum ActionType
    {
        Button,
        Link,
        MoreInfo
    }
}
