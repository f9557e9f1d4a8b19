namespace TimeTrack.Desktop.Services;

public enum AppTheme
{
    Light,
    Dark
}
