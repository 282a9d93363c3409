/*
 * Runs push-to-talk and connects audio and archive errors to the form. Hotkey presses start
 * transmission and releases end it, and each captured frame goes through the router. Its audio is
 * added to the archive for every recording channel that received it, and EndTransmit closes those
 * segments. Errors set the footer status and go to the log.
 */
using Localization;
using Roip.Dispatch;

namespace App.Security;

internal sealed partial class MainForm
{
    private void Archive_Error(string message)
    {
        footerStatus = message;
        StorageHelper.AppendLog(message);
    }

    /// <summary>
    /// The timer's next tick sees the flag, disarms hotkeys and ends transmission.
    /// </summary>
    private void Audio_Error(string message)
    {
        footerStatus = message;
        Interlocked.Exchange(ref audioRestartPending, 1);
        StorageHelper.AppendLog(message);
    }

    /// <summary>
    /// Records each captured frame under a fixed speaker label for every recording channel the
    /// router sent it to, with false as the end flag; EndTransmit then sends true.
    /// </summary>
    private void Audio_Captured(byte[] encoded, byte[] pcm)
    {
        foreach (string key in router.Send(encoded))
        {
            if (cards.TryGetValue(key, out ChannelState? card) && card.Channel.Record)
            {
                archive.Add(key, card.Channel.Name, StringTable.LoadString53(), StringTable.LoadString54(), pcm, false);
            }
        }
    }

    /// <summary>
    /// Sessions and transmit keys are snapshotted before capture starts. The router request runs
    /// inside BeginTransmit, and a false result means no channel accepted.
    /// </summary>
    private void StartTransmit(string? channelKey)
    {
        // The beep setting decides the beep before any channel is requested.
        audio.TriggerBeep(workspace.PttBeep);
        try
        {
            ChannelSession[] sessions = cards.Values.Where(card => card.Session is not null)
                .Select(card => card.Session!).ToArray();
            string[] channelKeys = cards.Values.Where(card => card.Channel.Transmit)
                .Select(card => card.Channel.Key).ToArray();
            audio.BeginTransmit(() =>
            {
                router.BeginRequest(sessions, channelKeys, channelKey, workspace.RespectBusy);
                return router.ActiveKeys.Count > 0;
            });
            int active = router.ActiveKeys.Count;
            // With channels active, the status shows their count; otherwise it shows one text for
            // a general press and another for a single channel.
            footerStatus = active > 0
                ? StringTable.LoadString50() + active + StringTable.LoadString51()
                : channelKey is null ? StringTable.LoadString49() : StringTable.LoadString48();
        }
        catch (Exception exception)
        {
            // A failure stops capture through router.End, so no channel stays requested.
            audio.StopTransmit(router.End);
            footerStatus = StringTable.LoadString52() + exception.Message;
            StorageHelper.AppendLog(exception.Message);
        }
    }

    private void EndTransmit()
    {
        audio.StopTransmit(router.End);
        // Only a status with that prefix is replaced, so an error message stays visible.
        if (footerStatus.StartsWith(StringTable.LoadString55(), StringComparison.Ordinal))
        {
            footerStatus = StringTable.LoadString56();
        }
        // Each recording channel gets an empty frame with the end flag, closing its current
        // segment.
        foreach (ChannelState card in cards.Values)
        {
            if (card.Channel.Record)
            {
                archive.Add(card.Channel.Key, card.Channel.Name, StringTable.LoadString53(),
                    StringTable.LoadString54(), Array.Empty<byte>(), true);
            }
        }
    }
}
