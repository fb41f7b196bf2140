namespace Ixvalio.MediaEncryptor;

using System;
using System.Threading;

using Gst;

using VisioForge.Core.MediaBlocks;

// Helper to inspect GStreamer events
internal sealed class ShownFrame
{
	private long _start;
	private long _time;
	private long _shown = -1L; // -1 = invalid

	/// <summary>
	/// Gets the playback position of the last-rendered frame, if any.
	/// </summary>
	public TimeSpan? Shown
	{
		get
		{
			var raw = Interlocked.Read(ref _shown); // atomic 64-bit read
			if (raw < 0)
				return null;

			return TimeSpan.FromTicks(raw / 100L); // ticks = ns ÷ 100
		}
	}

	public void Watch(MediaBlockPad input)
	{
		var pad = input.GetInternalPad();

		// Capture GST_EVENT_SEGMENT (live updates)
		pad.AddProbe(PadProbeType.EventDownstream, (p, info) =>
		{
			if (info.Event.Type == EventType.Segment)
			{
				var seg = info.Event.ParseSegment();
				Interlocked.Exchange(ref _start, (long)seg.Start);
				Interlocked.Exchange(ref _time, (long)seg.Time);
			}

			return PadProbeReturn.Ok;
		});

		// Sticky segment (in case it was already sent)
		using (var se = pad.GetStickyEvent(EventType.Segment, 0))
		{
			// The live probe is added before this read, so a segment sent in between is still
			// caught.
			if (se is not null)
			{
				var seg = se.ParseSegment();
				Interlocked.Exchange(ref _start, (long)seg.Start);
				Interlocked.Exchange(ref _time, (long)seg.Time);
			}
		}

		// Capture buffer PTS (completely frame available for render)
		pad.AddProbe(PadProbeType.Buffer, (_, info) =>
		{
			ulong pts = info.Buffer.Pts;
			// ulong.MaxValue is GST_CLOCK_TIME_NONE; untimestamped buffers leave the last position
			// unchanged.
			if (pts != ulong.MaxValue)
			{
				// Maps buffer PTS into stream time, e.g. pts 7,000,000,000 ns, start
				// 5,000,000,000, time 2,000,000,000 gives 4 s.
				Interlocked.Exchange(
					ref _shown,
					(long)pts - Interlocked.Read(ref _start) + Interlocked.Read(ref _time));
			}

			return PadProbeReturn.Ok;
		});
	}
}
