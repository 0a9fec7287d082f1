// Stand-in for the host's SDK (Genetec.Sdk): playback of what a camera recorded. It holds no
// video, only the recorded frames of metadata streams.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;

namespace Genetec.Sdk.Media
{
    public class DateTimeRange
    {
        public DateTimeRange(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }
    }
}

namespace Genetec.Sdk.Media.Reader
{
    public class PlaybackSequence
    {
        public DateTimeRange Range { get; set; }
    }

    public class PlaybackSequenceQuerier
    {
        public static PlaybackSequenceQuerier CreateVideoQuerier(IEngine engine, Guid cameraGuid) => new();

        /// <summary>
        /// No video is held, so no camera has a video sequence.
        /// </summary>
        public Task<List<PlaybackSequence>> QuerySequencesAsync(DateTimeRange range, CancellationToken token) => Task.FromResult(new List<PlaybackSequence>());
    }

    public class RawDataContent
    {
        public RawDataContent(DateTime frameTime, byte[] data)
        {
            FrameTime = frameTime;
            Data = data;
        }

        public DateTime FrameTime { get; }

        public byte[] Data { get; }
    }

    /// <summary>
    /// Reads one recorded stream of a camera in time order from the position SeekAsync sets.
    /// </summary>
    public sealed class PlaybackStreamReader : IDisposable
    {
        private readonly IEngine _engine;
        private readonly Guid _cameraGuid;
        private readonly Guid _streamId;
        private List<RawDataContent> _frames = new();
        private int _next;

        private PlaybackStreamReader(IEngine engine, Guid cameraGuid, Guid streamId)
        {
            _engine = engine;
            _cameraGuid = cameraGuid;
            _streamId = streamId;
        }

        public static PlaybackStreamReader CreateReader(IEngine engine, Guid cameraGuid, Guid streamId) => new(engine, cameraGuid, streamId);

        public Task ConnectAsync(CancellationToken token)
        {
            var camera = _engine.GetEntity(_cameraGuid) as Camera ?? throw new InvalidOperationException("Unknown camera " + _cameraGuid);
            var stream = camera.MetadataStreams.FirstOrDefault(s => s.StreamId == _streamId) ?? throw new InvalidOperationException("Unknown stream " + _streamId);
            _frames = stream.Frames.OrderBy(frame => frame.FrameTime).ToList();
            return Task.CompletedTask;
        }

        public Task SeekAsync(DateTime time, CancellationToken token)
        {
            _next = _frames.FindIndex(frame => frame.FrameTime >= time);
            if (_next < 0)
            {
                _next = _frames.Count;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Null once the last frame was read.
        /// </summary>
        public Task<RawDataContent> ReadAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(_next < _frames.Count ? _frames[_next++] : null);
        }

        public void Dispose()
        {
        }
    }
}
