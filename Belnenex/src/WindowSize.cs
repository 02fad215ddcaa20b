/*
 * Plain holder of three integers, width, height and dpi, with public setters.
 */
namespace Belnenex
{
    public class WindowSize
    {
        public int width { get; set; }
        public int height { get; set; }
        public int dpi { get; set; }
    }

}
