namespace Quaberia.Forms.Rendering;

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Quaberia.Forms.Native;

/// <summary>The Quaberia.Forms animation engine: 0..1 values per control and key, one shared Timer and a cubic ease-out.</summary>
public static class AnimationEngine
{
    private sealed class Anim
    {
        public float From;
        public float To;
        public float Value;
        public int StartTick;
        public int DurationMs;
        public bool Loop;
        public bool Done;
    }

    /// <summary>
    /// Keyed by control instance; entries are removed on Disposed and also lazily in Tick.
    /// </summary>
    private static readonly Dictionary<Control, Dictionary<string, Anim>> ByControl = new();
    /// <summary>
    /// 16 ms is about 60 frames per second. This is a UI-thread WinForms timer, so all state here
    /// is touched only on that thread.
    /// </summary>
    private static readonly System.Windows.Forms.Timer Timer = new() { Interval = 16 };
    private static bool? _enabled;
    private static readonly List<Control> DeadControls = new();

    static AnimationEngine()
    {
        Timer.Tick += (s, e) => Tick();
    }

    /// <summary>
    /// Cached after the first read; remote sessions always disable animation. Call
    /// InvalidateEnabledCache to read it again.
    /// </summary>
    public static bool Enabled =>
        _enabled ??= !SystemInformation.TerminalServerSession && User32.ClientAreaAnimationsEnabled();

    /// <summary>Clears the cached accessibility flag, in case the user turns animations on or off
    /// while the app runs.</summary>
    public static void InvalidateEnabledCache() => _enabled = null;

    /// <summary>The current value (0..1) of a control's <paramref name="key"/> animation, or
    /// <paramref name="fallback"/> if it has none.</summary>
    public static float Value(Control control, string key, float fallback = 0f) =>
        ByControl.TryGetValue(control, out var anims) && anims.TryGetValue(key, out var a)
            ? a.Value
            : fallback;

    /// <summary>Animates from the current value to <paramref name="to"/>. With animations off or a
    /// duration that is not positive it jumps straight to the final value.</summary>
    public static void Animate(Control control, string key, float to, int durationMs)
    {
        Anim a = GetOrCreate(control, key);
        if (!Enabled || durationMs <= 0)
        {
            a.Value = to;
            a.To = to;
            a.Done = true;
            a.Loop = false;
            SafeInvalidate(control);
            return;
        }

        // Starts from the current value, so retargeting mid-animation continues smoothly instead
        // of jumping back.
        a.From = a.Value;
        a.To = to;
        a.StartTick = Environment.TickCount;
        a.DurationMs = durationMs;
        a.Loop = false;
        // Targets within 0.001 of the current value finish at once and do not start the timer;
        // Value remains at From.
        a.Done = Math.Abs(a.From - to) < 1e-3f;
        if (!a.Done)
        {
            Timer.Start();
        }
    }

    /// <summary>An endless 0..1 loop with period <paramref name="periodMs"/> (at least 50 ms).
    /// With animations off it does not advance.</summary>
    public static void Pulse(Control control, string key, int periodMs)
    {
        Anim a = GetOrCreate(control, key);
        a.From = 0f;
        a.To = 1f;
        a.StartTick = Environment.TickCount;
        // Clamped to 50 ms so a zero or negative period cannot divide by zero in Tick.
        a.DurationMs = Math.Max(50, periodMs);
        a.Loop = true;
        a.Done = false;
        // When disabled the pulse is armed but the timer never runs, so Value stays where it was.
        if (Enabled)
        {
            Timer.Start();
        }
    }

    /// <summary>Stops a pulse and leaves the value frozen at the loop's current progress.</summary>
    public static void Stop(Control control, string key)
    {
        if (ByControl.TryGetValue(control, out Dictionary<string, Anim>? anims)
            && anims.TryGetValue(key, out Anim? a))
        {
            a.Loop = false;
            a.Done = true;
        }
    }

    /// <summary>Sets the value directly (no transition).</summary>
    public static void Set(Control control, string key, float value)
    {
        // Unlike Animate, this does not invalidate; the caller has to repaint.
        Anim a = GetOrCreate(control, key);
        a.Value = value;
        a.To = value;
        a.Done = true;
        a.Loop = false;
    }

    private static Anim GetOrCreate(Control control, string key)
    {
        if (!ByControl.TryGetValue(control, out Dictionary<string, Anim>? anims))
        {
            anims = new Dictionary<string, Anim>(StringComparer.Ordinal);
            ByControl.Add(control, anims);
            // Removal on Disposed keeps the static map from holding controls; Tick also sweeps
            // disposed controls missed by this.
            control.Disposed += (s, e) => ByControl.Remove(control);
        }

        if (!anims.TryGetValue(key, out Anim? a))
        {
            a = new Anim();
            anims.Add(key, a);
        }

        return a;
    }

    private static void Tick()
    {
        bool anyRunning = false;
        int now = Environment.TickCount;
        foreach ((Control control, Dictionary<string, Anim> anims) in ByControl)
        {
            // Lazy cleanup of controls already disposed.
            if (control.IsDisposed)
            {
                // Removal is deferred because changing ByControl while enumerating it would throw.
                DeadControls.Add(control);
                continue;
            }

            bool changed = false;
            foreach (Anim a in anims.Values)
            {
                if (a.Done)
                {
                    continue;
                }

                // int subtraction stays correct across TickCount wraparound, since the wrapped
                // difference is still the elapsed ms.
                float t = (float)(now - a.StartTick) / a.DurationMs;
                if (a.Loop)
                {
                    // Fractional part of elapsed periods: 2.3 periods in gives 0.3, a sawtooth
                    // 0..1.
                    a.Value = t - (float)Math.Floor(t);
                    anyRunning = true;
                    changed = true;
                    continue;
                }

                if (t >= 1f)
                {
                    a.Value = a.To;
                    a.Done = true;
                    changed = true;
                    continue;
                }

                // Cubic ease-out: at t = 0.5, eased = 1 - 0.125 = 0.875, so most of the motion
                // happens early.
                float eased = 1f - (float)Math.Pow(1f - Math.Max(0f, t), 3d);
                a.Value = a.From + ((a.To - a.From) * eased);
                anyRunning = true;
                changed = true;
            }

            if (changed)
            {
                SafeInvalidate(control);
            }
        }

        foreach (Control dead in DeadControls)
        {
            ByControl.Remove(dead);
        }

        DeadControls.Clear();

        if (!anyRunning)
        {
            // The timer stops only when nothing advanced this tick; a finishing animation still
            // gets its final repaint first.
            Timer.Stop();
        }
    }

    private static void SafeInvalidate(Control control)
    {
        // Invalidate on a control without a handle has nothing to repaint, so it is skipped.
        if (!control.IsDisposed && control.IsHandleCreated)
        {
            control.Invalidate();
        }
    }
}
