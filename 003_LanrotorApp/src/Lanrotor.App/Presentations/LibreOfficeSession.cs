using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Lanrotor.Core.Presentations;

namespace Lanrotor.App.Presentations;

/// <summary>
/// Laufende LibreOffice-Vorführung (soffice --show): Weiter/Zurück/Gehe-zu werden als Tasten an das
/// Präsentationsfenster geschickt; <see cref="Ended"/> kommt, wenn der Prozess endet.
/// </summary>
public sealed class LibreOfficeSession : IPresentationSession
{
    private const uint WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CLOSE = 0x0010;
    private const int VK_RETURN = 0x0D, VK_LEFT = 0x25, VK_RIGHT = 0x27;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    private readonly Process _process;
    private readonly object _endLock = new();
    private bool _ended;

    public LibreOfficeSession(Process process)
    {
        _process = process;
        // Exited fires only when EnableRaisingEvents is set.
        _process.EnableRaisingEvents = true;
        _process.Exited += (_, _) => OnEnded();
    }

    public bool IsRunning => !_ended && !HasExited();

    public event EventHandler? Ended;

    public void Next() => Key(VK_RIGHT);
    public void Previous() => Key(VK_LEFT);

    /// <summary>In der Vorführung springt „Nummer + Enter" zur Folie.</summary>
    public void GotoSlide(int oneBasedIndex)
    {
        // The characters '0' to '9' have the same codes as the number-row virtual keys. Slide 12
        // is sent as '1', '2', Enter.
        foreach (var digit in oneBasedIndex.ToString()) Key(digit);
        Key(VK_RETURN);
    }

    public void Stop()
    {
        if (HasExited()) { OnEnded(); return; }
        try
        {
            var hwnd = Window();
            if (hwnd != IntPtr.Zero) PostMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            // LibreOffice gets 3 seconds to close after WM_CLOSE; after that it is killed together
            // with its child processes.
            if (!_process.WaitForExit(3000)) _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { /* bereits beendet */ }
        OnEnded();
    }

    /// <summary>Schiebt das Vorführungsfenster auf den Beamer, sobald LibreOffice es geöffnet hat.</summary>
    public async Task MoveToMonitorAsync(ScreenBounds target)
    {
        // Polls at most 40 × 250 ms, about 10 seconds, and gives up without error if no window
        // appears.
        for (int i = 0; i < 40 && IsRunning; i++)
        {
            var hwnd = Window();
            if (hwnd != IntPtr.Zero)
            {
                PresentationInterop.MoveWindow(hwnd, target);
                return;
            }
            await Task.Delay(250);
        }
    }

    public void Dispose()
    {
        // Stop runs first so Ended is raised before the process object is released.
        Stop();
        _process.Dispose();
    }

    private IntPtr Window()
    {
        // Refresh drops cached process data; without it MainWindowHandle would keep its old value.
        try { _process.Refresh(); return _process.MainWindowHandle; }
        catch (InvalidOperationException) { return IntPtr.Zero; }
    }

    private void Key(int virtualKey)
    {
        var hwnd = Window();
        if (hwnd == IntPtr.Zero) return;
        PostMessage(hwnd, WM_KEYDOWN, virtualKey, IntPtr.Zero);
        PostMessage(hwnd, WM_KEYUP, virtualKey, IntPtr.Zero);
    }

    private bool HasExited()
    {
        try { return _process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    private void OnEnded()
    {
        lock (_endLock) { if (_ended) return; _ended = true; }   // Stop und Exited können gleichzeitig kommen
        // Raised outside the lock, so handlers may call back into the session.
        Ended?.Invoke(this, EventArgs.Empty);
    }
}
