/*
 * Holds two public string fields, Name and Manufacturer, with no behaviour.
 */
namespace Belnenex
{
    public class AudioInfo
    {
        public string Name;
        public string Manufacturer;

    }
}
