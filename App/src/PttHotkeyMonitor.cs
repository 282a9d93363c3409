/*
 * Turns a global hotkey into push-to-talk press and release events. A 15 ms timer and every setter
 * call Evaluate, which passes the key state, the held flag and the active channel to a
 * PttScopeGesture, and raises events when the press it returns changes. Key state comes from
 * GetAsyncKeyState, which reports keys whether or not the app has focus.
 */
using System.Runtime.InteropServices;
using App.Text;
using Roip.Dispatch;
using Timer = System.Windows.Forms.Timer;

namespace App;

internal sealed class PttHotkeyMonitor : IDisposable
{
    private readonly Timer pollTimer = new() { Interval = 15 };
    private readonly PttScopeGesture gesture = new();
    private int hotkey = 145;
    private int modifiers;
    private bool held;
    /// <summary>
    /// Guards Evaluate against re-entry when a PttPressed or PttReleased handler calls back into a
    /// setter; the nested call returns without evaluating.
    /// </summary>
    private bool evaluating;
    private string? activeChannel;
    private PttPress? currentPress;

    public event Action<string>? PttPressed;

    public event Action? PttReleased;

    public PttHotkeyMonitor()
    {
        pollTimer.Tick += OnTimerTick;
        pollTimer.Start();
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    public void SetHotkey(int virtualKey, int modifierKeys)
    {
        hotkey = virtualKey;
        modifiers = modifierKeys;
        gesture.Disarm();
        Evaluate();
    }

    public void SetHeld(bool isHeld)
    {
        held = isHeld;
        Evaluate();
    }

    public void SetActiveChannel(string channelKey, bool active)
    {
        // Deactivating a channel clears it only when it is the active one, so a late deactivation
        // of another channel leaves the current one in place.
        if (active)
        {
            activeChannel = channelKey;
        }
        else if (activeChannel == channelKey)
        {
            activeChannel = null;
        }

        Evaluate();
    }

    public void ResetState()
    {
        held = false;
        activeChannel = null;
        Evaluate();
    }

    public void SetSuspended(bool suspended)
    {
        gesture.Suspend(suspended);
        held = false;
        activeChannel = null;
        Evaluate();
    }

    public void DisarmAll()
    {
        held = false;
        activeChannel = null;
        gesture.Disarm();
        Evaluate();
    }

    private void Evaluate()
    {
        if (evaluating)
        {
            return;
        }

        evaluating = true;
        try
        {
            PttPress? press = gesture.Update(PttGesture.Hotkey(hotkey, modifiers, IsKeyDown), held, IsKeyDown(hotkey), activeChannel);
            // The same press as last time (compared by ==) means nothing changed, so idle timer
            // ticks raise no events.
            if (press == currentPress)
            {
                return;
            }

            var wasPressed = currentPress is not null;
            currentPress = press;
            // Release is raised before the new press, so listeners see the old press end before
            // the next one begins.
            if (wasPressed)
            {
                PttReleased?.Invoke();
            }

            if (press is not null)
            {
                PttPressed?.Invoke(press.ChannelKey);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so that they do not escape the timer tick.
            StorageHelper.AppendLog(StringTable.GetText60() + ex.Message);
        }
        finally
        {
            evaluating = false;
        }
    }

    public void Dispose()
    {
        SetSuspended(true);
        pollTimer.Dispose();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        Evaluate();
    }

    internal static bool IsKeyDown(int virtualKey)
    {
        // 32768 is the top bit of the 16-bit result, which GetAsyncKeyState sets while the key is
        // down.
        return (GetAsyncKeyState(virtualKey) & 32768) != 0;
    }
}
