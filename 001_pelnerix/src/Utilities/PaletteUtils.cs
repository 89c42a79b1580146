/*
 * Converts between the PaletteColors enum, its integer codes and its member names, and builds a
 * fixed, ordered list of named display entries. GetColors creates a new 13-entry list on every
 * call, and GetColorByOrdinal indexes into it, so the order of that list decides which color an
 * ordinal returns. An ordinal past the end of the list, or a name that cannot be parsed, falls
 * back to AppDefault.
 */
using pelnerix.ViewModels;
using System;
using System.Collections.ObjectModel;

namespace pelnerix.Utilities
{
    public static class PaletteUtils
    {
        public static int GetRandomColor()
        {
            // Picks a random member among the defined enum values, so only defined colors can be
            // returned.
            Array colorValues = Enum.GetValues(typeof(PaletteColors));
            Random random = new Random();
            return (int)colorValues.GetValue(random.Next(colorValues.Length));
        }

        public static int GetColorByOrdinal(int ordinal)
        {
            ObservableCollection<SingleColor> colors = GetColors();
            // For example, ordinal 0 gives SoftPink, and ordinal 13 or higher runs past the 13
            // entries and gives AppDefault.
            if(colors.Count <= ordinal)
            {
                return (int)PaletteColors.AppDefault;
            }
            else
            {
                return colors[ordinal].Color;
            }
        }

        public static ObservableCollection<SingleColor> GetColors()
        {
            // The display names contain spaces, so they are not valid input for GetColorCode.
            return new ObservableCollection<SingleColor>
            {
                new SingleColor("Soft Pink", PaletteColors.SoftPink),
                new SingleColor("Pale Plum", PaletteColors.PalePlum),
                new SingleColor("Lavender", PaletteColors.Lavender),
                new SingleColor("Baby Blue", PaletteColors.BabyBlue),
                new SingleColor("Sea Foam Green", PaletteColors.SeaFoamGreen),
                new SingleColor("Tea Green", PaletteColors.TeaGreen),
                new SingleColor("Pale Gold", PaletteColors.PaleGold),
                new SingleColor("Apricot", PaletteColors.Apricot),
                new SingleColor("Salmon", PaletteColors.Salmon),
                new SingleColor("Light Grey", PaletteColors.LightGrey),
                new SingleColor("Mid Grey", PaletteColors.MidGrey),
                new SingleColor("Dark Grey", PaletteColors.DarkGrey),
                new SingleColor("App Default", PaletteColors.AppDefault)
            };
        }

        public static string GetColorName(int value)
        {
            // A value with no matching enum member is rendered as its number.
            return ((PaletteColors)value).ToString();
        }

        public static int GetColorCode(string colorName)
        {
            PaletteColors value = PaletteColors.AppDefault;
            if (colorName != null)
            {
                try
                {
                    // Enum.Parse is case-sensitive here and needs the member name, so "SoftPink"
                    // parses but "Soft Pink" throws and leaves AppDefault.
                    value = (PaletteColors)Enum.Parse(typeof(PaletteColors), colorName);
                }
                catch
                {
                    // Do nothing
                }
            }
            return (int)value;
        }
    }
}
