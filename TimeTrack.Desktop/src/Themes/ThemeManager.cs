using System.Windows;
using TimeTrack.Desktop.Services;

namespace TimeTrack.Desktop.Themes;

/// <summary>
/// Swaps the theme dictionary in the application's resources; the views look their brushes up
/// with DynamicResource, so open windows change at once.
/// </summary>
public static class ThemeManager
{
    public static void Apply(AppTheme theme)
    {
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        dictionaries.Clear();
        dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/src/Themes/{theme}.xaml")
        });
    }
}
