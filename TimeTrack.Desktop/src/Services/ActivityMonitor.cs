using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using TimeTrack.Core.Interfaces;

namespace TimeTrack.Desktop.Services;

/// <summary>
/// Windows activity monitor: low-level keyboard and mouse hooks count input, GetLastInputInfo
/// gives the idle time, and a one-second timer watches for idling and foreground-window changes.
/// Start and Stop run on the UI thread, whose message loop the hooks need.
/// </summary>
public sealed class ActivityMonitor(TimeSpan? idleThreshold = null) : IActivityMonitor
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmMouseMove = 0x0200;

    private readonly TimeSpan _idleThreshold = idleThreshold ?? TimeSpan.FromMinutes(5);
    private HookProc? _keyboardProc;
    private HookProc? _mouseProc;
    private DispatcherTimer? _timer;
    private IntPtr _keyboardHook;
    private IntPtr _mouseHook;
    private int _keyboardCount;
    private int _mouseCount;
    private bool _idleRaised;
    private ActiveWindowInfo? _lastWindow;

    public event EventHandler<long>? IdleThresholdExceeded;
    public event EventHandler<ActiveWindowInfo>? ActiveWindowChanged;

    public void Start()
    {
        if (_timer is not null)
        {
            return;
        }

        // The delegates live in fields so the collector cannot free what the hooks call.
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
        IntPtr module = GetModuleHandle(null);
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
        if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = IntPtr.Zero;
    }

    public long GetIdleTimeMilliseconds()
    {
        var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both tick counts wrap together, so the unsigned difference stays right across a wrap.
        return GetLastInputInfo(ref info) ? unchecked((uint)Environment.TickCount - info.dwTime) : 0;
    }

    public (int keyboardCount, int mouseCount) GetInputCountsAndReset() =>
        (Interlocked.Exchange(ref _keyboardCount, 0), Interlocked.Exchange(ref _mouseCount, 0));

    public ActiveWindowInfo GetActiveWindowInfo()
    {
        IntPtr window = GetForegroundWindow();
        var title = new StringBuilder(GetWindowTextLength(window) + 1);
        GetWindowText(window, title, title.Capacity);
        GetWindowThreadProcessId(window, out uint processId);

        try
        {
            using Process process = Process.GetProcessById((int)processId);
            string path;
            try
            {
                path = process.MainModule?.FileName ?? string.Empty;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // An elevated process hides its modules from a normal one.
                path = string.Empty;
            }

            return new ActiveWindowInfo(process.ProcessName, title.ToString(), path);
        }
        catch (ArgumentException)
        {
            // The process ended between the two calls.
            return new ActiveWindowInfo(string.Empty, title.ToString(), string.Empty);
        }
    }

    private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0 && (message == WmKeyDown || message == WmSysKeyDown))
        {
            Interlocked.Increment(ref _keyboardCount);
        }

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        // Every mouse message but a move counts: buttons and the wheel.
        if (code >= 0 && message != WmMouseMove)
        {
            Interlocked.Increment(ref _mouseCount);
        }

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private void Poll()
    {
        long idle = GetIdleTimeMilliseconds();
        if (idle < _idleThreshold.TotalMilliseconds)
        {
            _idleRaised = false;
        }
        else if (!_idleRaised)
        {
            // Once per idle spell: input ends the spell and re-arms the event.
            _idleRaised = true;
            IdleThresholdExceeded?.Invoke(this, idle);
        }

        ActiveWindowInfo window = GetActiveWindowInfo();
        if (window != _lastWindow)
        {
            _lastWindow = window;
            ActiveWindowChanged?.Invoke(this, window);
        }
    }

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
