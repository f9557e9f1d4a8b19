/*
 * Positional record grouping a process name, window title and executable path.
 */
namespace TimeTrack.Core.Interfaces;

public record ActiveWindowInfo(string ProcessName, string WindowTitle, string ExecutablePath);
