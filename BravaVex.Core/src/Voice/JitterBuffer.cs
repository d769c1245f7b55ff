using System.Collections.Generic;
using System.Linq;

namespace BravaVex.Core.Voice;

/// <summary>
/// Restores the frames to speaking order and tempo before they are decoded. Datagrams arrive
/// through UDP, so a frame may be lost or late; the buffer keeps a few frames of delay and
/// hands the caller a gap to conceal for what never arrives, up to a limit.
/// </summary>
public sealed class JitterBuffer
{
    /// <summary>Frames held before playback begins, and the depth returned to after a reset.</summary>
    public const int StartDepth = 3;

    /// <summary>Oldest frames are discarded past this depth, bounding the voice lag.</summary>
    public const int MaxDepth = 12;

    /// <summary>Consecutive missing frames concealed before the speaker is treated as having stopped.</summary>
    public const int MaxConcealed = 5;

    /// <summary>
    /// A gap this large cannot be an ordinary reorder; it means the sender restarted and sequencing
    /// began again lower, so the buffer starts over rather than discarding the new speech.
    /// </summary>
    private const long RestartGap = 50;

    private readonly SortedDictionary<uint, byte[]> _waiting = new();
    private uint _next;
    private bool _playing;
    private int _concealed;

    public int Depth => _waiting.Count;

    public bool Playing => _playing;

    /// <summary>Files a received frame. Frames that are already late, or duplicates, are dropped.</summary>
    public void Put(uint seq, byte[] packet)
    {
        if (_playing)
        {
            // The difference is taken in long so a sequence just past uint wrap, or far behind,
            // shows as a large gap instead of wrapping.
            var offset = (long)_next - seq;
            if (offset > RestartGap || -offset > RestartGap)
            {
                Reset();
            }
            else if (offset > 0)
            {
                // Behind the playhead, so it can no longer be played in order; a repeat of a frame
                // already in the dictionary simply overwrites it.
                return;
            }
        }

        // While not playing, every frame is kept, and playback later starts from the lowest
        // sequence held.
        _waiting[seq] = packet;
    }

    /// <summary>
    /// Takes the next frame in order. Returns false while filling to the start depth before playback
    /// begins; once playing, a missing frame yields a null packet so the caller can conceal it until
    /// the budget runs out.
    /// </summary>
    public bool TryNext(out byte[] packet)
    {
        packet = null;

        if (!_playing)
        {
            if (_waiting.Count < StartDepth)
            {
                return false;
            }

            _playing = true;
            // Playback starts at the oldest frame held, not the first to arrive.
            _next = _waiting.Keys.First();
            _concealed = 0;
        }

        if (_waiting.Count > MaxDepth)
        {
            // The buffer fell behind by more than the voice is allowed to lag: drop the oldest speech.
            while (_waiting.Count > StartDepth)
            {
                // Trimming down to the start depth, not the max, restores the normal delay in one
                // step.
                _waiting.Remove(_waiting.Keys.First());
            }

            _next = _waiting.Keys.First();
        }
        else if (_waiting.Count > 0 && (long)_waiting.Keys.First() - _next > MaxConcealed)
        {
            // The missing frames are too old to be worth concealing.
            _next = _waiting.Keys.First();
        }

        if (_waiting.Remove(_next, out packet))
        {
            _next++;
            _concealed = 0;
            return true;
        }

        // Concealment stops only once nothing is held; while later frames wait, each gap is still
        // concealed.
        if (_waiting.Count == 0 && _concealed >= MaxConcealed)
        {
            Reset();
            return false;
        }

        // Advancing past a missing frame means it is dropped in Put if it turns up later.
        _concealed++;
        _next++;
        return true;
    }

    private void Reset()
    {
        // _next is left as is; the next TryNext sets it again from the oldest held frame.
        _playing = false;
        _concealed = 0;
        _waiting.Clear();
    }
}
