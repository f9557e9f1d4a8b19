using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TimeTrack.Desktop.Services;
using TimeTrack.Desktop.Themes;

namespace TimeTrack.Desktop.Views;

public partial class SettingsWindow : Window
{
    private readonly UserPreferencesService _preferences;

    public SettingsWindow(UserPreferencesService preferences)
    {
        InitializeComponent();
        _preferences = preferences;

        MinimizeToTrayCheck.IsChecked = _preferences.Current.MinimizeToTray;
        HighlightActiveTheme(_preferences.Current.Theme);
    }

    private void OnLightClick(object sender, RoutedEventArgs e) => SetTheme(AppTheme.Light);
    private void OnDarkClick(object sender, RoutedEventArgs e) => SetTheme(AppTheme.Dark);

    private void SetTheme(AppTheme theme)
    {
        // Saves the preference, applies the theme, then re-highlights, so the brushes looked up
        // come from the resources in place after Apply.
        _preferences.Update(_preferences.Current with { Theme = theme });
        ThemeManager.Apply(theme);
        HighlightActiveTheme(theme);
    }

    private void HighlightActiveTheme(AppTheme theme)
    {
        // FindResource throws if any of these keys is missing from the resources.
        var accentBrush = (Brush)FindResource("Brush.Accent");
        var normalBrush = (Brush)FindResource("Brush.Surface");

        LightButton.Background = theme == AppTheme.Light ? accentBrush : normalBrush;
        LightButton.Foreground = theme == AppTheme.Light ? Brushes.White : (Brush)FindResource("Brush.Text");

        DarkButton.Background = theme == AppTheme.Dark ? accentBrush : normalBrush;
        DarkButton.Foreground = theme == AppTheme.Dark ? Brushes.White : (Brush)FindResource("Brush.Text");
    }

    private void OnMinimizeToTrayChanged(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox counts as enabled, the same default MainWindow uses.
        _preferences.Update(_preferences.Current with { MinimizeToTray = MinimizeToTrayCheck.IsChecked ?? true });
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
