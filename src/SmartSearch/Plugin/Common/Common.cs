/*
 * Static helpers that wrap the engine's report queries as awaitable tasks, turning each Begin/End
 * query pair into a Task through Task.Factory.FromAsync. They run a camera entity query, read
 * camera configuration rows, and fetch one thumbnail either at a given time or at the start of a
 * camera's last recorded sequence. The second thumbnail overload only finds that time and then
 * calls the first.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media;
using Genetec.Sdk.Media.Reader;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Queries.Video;

namespace SmartSearch.Plugin.Common
{
    public sealed class Common
    {
        public static async Task LoadCameras(IEngine engine)
        {
            // The completed query's data is discarded; the method only waits for the query to
            // finish.
            EntityConfigurationQuery query = (EntityConfigurationQuery)engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration);
            query.EntityTypeFilter.Add(EntityType.Camera);
            await Task.Factory.FromAsync<QueryCompletedEventArgs>(query.BeginQuery, query.EndQuery, null);
        }

        public static async Task<byte[]> GetThumbnail(IEngine engine, Guid cameraId, DateTime date, int width)
        {
            VideoThumbnailQuery videoThumbnailQuery = (VideoThumbnailQuery)engine.ReportManager.CreateReportQuery(ReportType.VideoThumbnail);
            // The window reaches 200 ms either side of the requested time, e.g. 12:00:00.000 gives
            // 11:59:59.800 to 12:00:00.200, with width setting the thumbnail size.
            videoThumbnailQuery.AddTimestampRange(cameraId, date.AddMilliseconds(-200), date.AddMilliseconds(200), 1, width);
            DataTable results = (await Task.Factory.FromAsync<QueryCompletedEventArgs>(videoThumbnailQuery.BeginQuery, videoThumbnailQuery.EndQuery, null)).Data;
            // Only the first row is read; its Thumbnail cell is cast with as, so a value that is
            // not a byte array gives null, while no rows at all gives an empty array.
            foreach (DataRow row in results.Rows)
            {
                return row["Thumbnail"] as byte[];
            }

            return Array.Empty<byte>();
        }

        public static async Task<byte[]> GetThumbnail(IEngine engine, Guid cameraId, int width)
        {
            PlaybackSequenceQuerier querier = PlaybackSequenceQuerier.CreateVideoQuerier(engine, cameraId);
            // The range runs from DateTime.MinValue up to now, so every recorded sequence of the
            // camera is looked up.
            DateTimeRange timeRange = new DateTimeRange(DateTime.MinValue, DateTime.Now);
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
            {
                List<PlaybackSequence> sequences = await querier.QuerySequencesAsync(timeRange, cancellationTokenSource.Token);
                // A camera with no recorded sequence gives an empty array, just like the timed
                // overload when no thumbnail row comes back.
                if (!sequences.Any())
                {
                    return Array.Empty<byte>();
                }
                // The start time of the last sequence in the returned list becomes the thumbnail
                // time.
                return await GetThumbnail(engine, cameraId, sequences.Last().Range.StartTime, width);
            }
        }

        public static async Task<DataTable> GetCameraConfigurations(IEngine engine, List<Guid> cameraIds)
        {
            // All requested ids go into a single query, and the raw DataTable is returned for
            // callers to read columns such as Manufacturer.
            var query = (CameraConfigurationQuery)engine.ReportManager.CreateReportQuery(ReportType.CameraConfiguration);
            foreach (var cameraId in cameraIds)
            {
                query.Cameras.Add(cameraId);
            }
            var results = await Task.Factory.FromAsync<QueryCompletedEventArgs>(query.BeginQuery, query.EndQuery, null);
            return results.Data;
        }
    }
}
