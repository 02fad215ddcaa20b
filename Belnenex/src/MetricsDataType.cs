/*
 * An internal tag for two kinds of metrics data; KeySystemMetricsBase is the default zero value.
 */
namespace Belnenex
{
    internal enum MetricsDataType
    {
        KeySystemMetricsBase,
        SystemData
    }
}
