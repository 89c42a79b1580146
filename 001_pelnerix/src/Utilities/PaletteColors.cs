/*
 * Names thirteen palette colours, among them three greys and an AppDefault entry, each given an
 * explicit six-digit hex integer value.
 */
namespace pelnerix.Utilities;

public enum PaletteColors
{
    SoftPink = 0xEFA3BA,
    PalePlum = 0xECA3E1,
    Lavender = 0x9EB0EB,
    BabyBlue = 0xA0E5EB,
    SeaFoamGreen = 0xA7E3C8,
    TeaGreen = 0xCBE8B7,
    PaleGold = 0xF4F2B2,
    Apricot = 0xFCCCB1,
    Salmon = 0xFBA7A7,
    LightGrey = 0xD8D8D8,
    MidGrey = 0xA9A9A9,
    DarkGrey = 0x757575,
    AppDefault = 0x748CD7
}
