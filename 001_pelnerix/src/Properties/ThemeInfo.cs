using System.Windows;

// Default control styles (Controls/PelnerixButton, PelnerixBadge, PelnerixKeyControl) live in
// Themes/Generic.xaml of this assembly; there are no theme-specific dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
