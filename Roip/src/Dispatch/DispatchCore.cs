/*
 * Mixes per-speaker 16-bit PCM into one float stream, decides push-to-talk from key and mouse
 * state, and carries session timing settings and a received-audio record. AudioMixBuffer keeps one
 * ring buffer per (channel, speaker) behind a single lock. Add decodes samples into a ring, Read
 * sums and drains every ring into the caller's array, and Remove, Prune and SetTransmitMuted
 * discard rings. PttGesture keeps two flags between calls, so Update must be called repeatedly as
 * input changes.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using Concentus.Enums;
using Concentus.Structs;
using ProtoBuf;

namespace Roip.Dispatch;

public sealed class AudioMixBuffer
{
    private readonly object _lock = new();
    private readonly Dictionary<(string Channel, uint Speaker), Source> _sources = new();
    private readonly HashSet<string> _mutedChannels = new();
    private bool _transmitMuted;
    public int SourceCount { get { lock (_lock) return _sources.Count; } }

    public void Add(string channel, uint speaker, byte[] pcm)
    {
        lock (_lock)
        {
            if (_transmitMuted) return;
            if (!_sources.TryGetValue((channel, speaker), out var source))
            {
                // New speakers beyond 256 tracked sources are dropped silently until Remove or
                // Prune frees a slot.
                if (_sources.Count >= 256) return;
                source = new();
                _sources[(channel, speaker)] = source;
            }
            source.LastUpdate = Stopwatch.GetTimestamp();
            for (var index = 0; index + 1 < pcm.Length; index += 2)
            {
                // When the ring is full, the oldest sample is discarded by advancing Start, so the
                // newest audio always wins.
                if (source.Length == source.Samples.Length) { source.Start = (source.Start + 1) % source.Samples.Length; source.Length--; }
                // Decodes signed little-endian 16-bit samples into the range [-1, 1); for example,
                // bytes 0x00,0x80 give -32768 and -1.0f. A trailing odd byte is ignored by the
                // loop condition.
                source.Samples[(source.Start + source.Length++) % source.Samples.Length] = (short)(pcm[index] | (pcm[index + 1] << 8)) / 32768f;
            }
        }
    }

    public void Read(float[] output, int offset, int count)
    {
        // The output is cleared before taking the lock, so a transmit-muted return still hands
        // back silence.
        Array.Clear(output, offset, count);
        lock (_lock)
        {
            if (_transmitMuted) return;
            foreach (var pair in _sources)
            {
                var source = pair.Value;
                var muted = _mutedChannels.Contains(pair.Key.Channel);
                // Muted channels are still drained so their audio does not pile up, and a source
                // holding fewer than count samples only fills the front of the output.
                for (var index = 0; index < count && source.Length > 0; index++)
                {
                    if (!muted) output[offset + index] += source.Samples[source.Start];
                    source.Start = (source.Start + 1) % source.Samples.Length;
                    source.Length--;
                }
            }
        }
    }

    public void SetTransmitMuted(bool value)
    {
        lock (_lock)
        {
            if (_transmitMuted == value) return;
            _transmitMuted = value;
            // Toggling the mute state in either direction discards all buffered audio.
            _sources.Clear();
        }
    }

    public void Mute(string channel, bool value)
    {
        lock (_lock)
        {
            if (value) _mutedChannels.Add(channel);
            else _mutedChannels.Remove(channel);
        }
    }

    public void Remove(string channel)
    {
        lock (_lock)
        {
            foreach (var key in _sources.Keys.Where(key => key.Channel == channel).ToArray())
                _sources.Remove(key);
            _mutedChannels.Remove(channel);
        }
    }

    public void Prune()
    {
        lock (_lock)
        {
            // Removes sources that have had no Add for over 60 seconds; ToArray avoids modifying
            // the dictionary while enumerating it.
            foreach (var key in _sources.Where(pair => Stopwatch.GetElapsedTime(pair.Value.LastUpdate) > TimeSpan.FromSeconds(60)).Select(pair => pair.Key).ToArray())
                _sources.Remove(key);
        }
    }

    private sealed class Source
    {
        /// <summary>
        /// 1920 * 5 gives 9600 samples of capacity per speaker.
        /// </summary>
        public readonly float[] Samples = new float[1920 * 5];
        public int Start;
        public int Length;
        public long LastUpdate;
    }
}

public sealed class PttGesture
{
    private bool _ready = true;
    private bool _latched;

    public void Suspend(bool value)
    {
        _ready = value;
        _latched = false;
    }

    public void Disarm() => _latched = false;

    public bool Update(bool keyboard, bool mouse, bool physicalKeyHeld)
    {
        // Latching happens only while _ready is false and the physical key is not held and the
        // mouse is not pressed.
        if (!physicalKeyHeld && !mouse && !_ready) _latched = true;
        // Returns true only while _ready is false, after a latch, and while keyboard or mouse is
        // active; Suspend and Disarm clear the latch.
        return !_ready && _latched && (keyboard || mouse);
    }

    /// <summary>
    /// Each modifier bit adds a required key, so modifiers 3 needs key, 0x11 and 0x12 all down.
    /// </summary>
    public static bool Hotkey(int key, int modifiers, Func<int, bool> down)
        => down(key)
            && ((modifiers & 1) == 0 || down(0x11))
            && ((modifiers & 2) == 0 || down(0x12))
            && ((modifiers & 4) == 0 || down(0x10));
}

public sealed record SessionOptions
{
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan SyncTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan HealthTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan PasswordRetryUnit { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan RetryMinimum { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan RetryMaximum { get; init; } = TimeSpan.FromSeconds(30);
}

public sealed record ReceivedAudio(string Key, uint User, string Speaker, byte[] Pcm, bool End);
