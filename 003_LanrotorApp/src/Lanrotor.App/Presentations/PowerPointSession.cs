/*
 * Wraps a running PowerPoint slide show, held as late-bound COM objects for the application, the
 * presentation and the show window, and forwards navigation to the window's View. Each COM call is
 * wrapped so that failures never escape. Stop, or a failed Next, ends the session and raises Ended
 * once. Dispose stops the show, closes the presentation, quits PowerPoint and then releases all
 * three objects.
 */
using System;
using System.Runtime.InteropServices;
using Lanrotor.Core.Presentations;

namespace Lanrotor.App.Presentations;

internal sealed class PowerPointSession : IPresentationSession
{
    private dynamic? _app, _pres, _win;
    private bool _running = true;
    public PowerPointSession(object? app, object? pres, object? win) { _app = app; _pres = pres; _win = win; }

    public bool IsRunning => _running;
    public event EventHandler? Ended;

    public void Next()
    {
        // A failed advance is taken to mean the show has closed, so the session ends. Previous and
        // GotoSlide ignore failures instead.
        try { if (_win is not null) _win.View.Next(); }
        catch { EndInternal(); }
    }
    public void Previous()
    {
        try { if (_win is not null) _win.View.Previous(); }
        catch { }
    }
    public void GotoSlide(int oneBasedIndex)
    {
        try { if (_win is not null) _win.View.GotoSlide(oneBasedIndex); }
        catch { }
    }
    public void Stop()
    {
        try { if (_win is not null) _win.View.Exit(); }
        catch { }
        EndInternal();
    }

    public void Dispose()
    {
        Stop();
        try { if (_pres is not null) _pres.Close(); } catch { }
        try { if (_app is not null) _app.Quit(); } catch { }
        Release(ref _win); Release(ref _pres); Release(ref _app);
    }

    private void EndInternal()
    {
        // This guard keeps Ended to one raise when, for example, Dispose calls Stop after Next has
        // already ended the session.
        if (!_running) return;
        _running = false;
        Ended?.Invoke(this, EventArgs.Empty);
    }

    private static void Release(ref dynamic? o)
    {
        try { if (o is not null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); } catch { }
        o = null;
    }
}
