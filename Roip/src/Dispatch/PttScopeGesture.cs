namespace Roip.Dispatch;

public sealed record PttPress(string? ChannelKey);

/// <summary>Makes one hotkey press an indivisible gesture; release never changes channels.</summary>
public sealed class PttScopeGesture
{
    private readonly PttGesture gesture = new();
    private bool suspended = true, release = true;

    public void Suspend(bool value) { suspended = value; gesture.Suspend(value); release = true; }
    public void Disarm() { gesture.Disarm(); release = true; }

    public PttPress? Update(bool keyboard, bool mouse, bool physicalKeyHeld, string? card)
    {
        // Release is cleared only while no card is targeted, so a card press after a plain update
        // yields a press.
        // A press that started on a card is ignored until the card is released once.
        if (card is null) release = false;
        if (suspended) return null;
        if (card is not null)
        {
            // A card press bypasses the hotkey gesture and disarms it so the two never fire
            // together.
            gesture.Disarm();
            return release ? null : new PttPress(card);
        }
        return gesture.Update(keyboard, mouse, physicalKeyHeld) ? new PttPress(null) : null;
    }
}
