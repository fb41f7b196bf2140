// A stand-in for the GStreamer bindings (namespace Gst) that ship with the VisioForge SDK:
// only the members the project calls. No data flows through these pads, so no probe is ever called.

namespace Gst;

public enum PadProbeType
{
    EventDownstream,
    Buffer,
}

public enum PadProbeReturn
{
    Ok,
}

public enum EventType
{
    Segment,
}

public delegate PadProbeReturn PadProbeCallback(Pad pad, PadProbeInfo info);

/// <summary>A pad of a GStreamer element.</summary>
public class Pad
{
    /// <summary>Adds a probe; as no data flows here, it is not kept.</summary>
    public void AddProbe(PadProbeType type, PadProbeCallback callback)
    {
    }

    /// <summary>The sticky event of that type; null, as no event has passed this pad.</summary>
    public Event? GetStickyEvent(EventType type, uint index) => null;
}

/// <summary>What a probe is called with: the event or the buffer passing the pad.</summary>
public class PadProbeInfo
{
    public Event? Event { get; init; }

    public Buffer? Buffer { get; init; }
}

public class Event : IDisposable
{
    private readonly Segment? _segment;

    public Event(EventType type, Segment? segment)
    {
        Type = type;
        _segment = segment;
    }

    public EventType Type { get; }

    public Segment ParseSegment() => _segment ?? throw new InvalidOperationException("The event is not a segment event.");

    public void Dispose()
    {
    }
}

public class Segment
{
    public ulong Start { get; init; }

    public ulong Time { get; init; }
}

public class Buffer
{
    /// <summary>The presentation time in nanoseconds; ulong.MaxValue when none.</summary>
    public ulong Pts { get; init; } = ulong.MaxValue;
}

/// <summary>A GStreamer element.</summary>
public class Element
{
    public Pad RequestPadSimple(string name) => new();
}
