/*
 * Pairs a display name with a palette color, storing the color as its integer enum value.
 */
using pelnerix.Utilities;

namespace pelnerix.ViewModels
{
    public class SingleColor
    {
        public SingleColor(string name, PaletteColors color)
        {
            this.Name = name;
            this.Color = (int)color;
        }
        public string Name { get; set; }
        public int Color { get; set; }
    }
}
