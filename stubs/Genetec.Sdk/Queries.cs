// Stand-in for the host's SDK (Genetec.Sdk): report queries, answered from what the engine holds,
// and the events that carry a custom query to a plug-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;

namespace Genetec.Sdk.Queries
{
    public class QueryCompletedEventArgs : EventArgs
    {
        public QueryCompletedEventArgs(DataTable data, bool successful = true, ReportError error = ReportError.None, Severity severity = Severity.Info, string errorMessage = null)
        {
            Data = data;
            Successful = successful;
            Error = error;
            Severity = severity;
            ErrorMessage = errorMessage;
        }

        public DataTable Data { get; }

        public bool Successful { get; }

        public ReportError Error { get; }

        public Severity Severity { get; }

        public string ErrorMessage { get; }
    }

    public class TimeRange
    {
        public DateTime DateTime { get; set; }

        public TimeSpan TimeSpan { get; set; }
    }

    public abstract class ReportQuery
    {
        protected ReportQuery(Engine engine)
        {
            Engine = engine;
        }

        protected Engine Engine { get; }

        public Guid QueryId { get; } = Guid.NewGuid();

        public TimeRange TimeRange { get; } = new();

        protected abstract Task<QueryCompletedEventArgs> RunAsync();

        public IAsyncResult BeginQuery(AsyncCallback callback, object state)
        {
            var completion = new TaskCompletionSource<QueryCompletedEventArgs>(state);
            RunAsync().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    completion.SetException(task.Exception.InnerExceptions);
                }
                else
                {
                    completion.SetResult(task.Result);
                }
                callback?.Invoke(completion.Task);
            });
            return completion.Task;
        }

        public QueryCompletedEventArgs EndQuery(IAsyncResult asyncResult) => ((Task<QueryCompletedEventArgs>)asyncResult).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Answers a Guid row per entity of the filtered types.
    /// </summary>
    public class EntityConfigurationQuery : ReportQuery
    {
        internal EntityConfigurationQuery(Engine engine) : base(engine)
        {
        }

        public List<EntityType> EntityTypeFilter { get; } = new();

        protected override Task<QueryCompletedEventArgs> RunAsync()
        {
            var table = new DataTable { Columns = { { "Guid", typeof(Guid) } } };
            foreach (var entity in EntityTypeFilter.SelectMany(Engine.GetEntities))
            {
                table.Rows.Add(entity.Guid);
            }
            return Task.FromResult(new QueryCompletedEventArgs(table));
        }
    }

    /// <summary>
    /// Answers a row per known camera asked for, in the asked order.
    /// </summary>
    public class CameraConfigurationQuery : ReportQuery
    {
        internal CameraConfigurationQuery(Engine engine) : base(engine)
        {
        }

        public List<Guid> Cameras { get; } = new();

        protected override Task<QueryCompletedEventArgs> RunAsync()
        {
            var table = new DataTable { Columns = { { "Guid", typeof(Guid) }, { "Manufacturer", typeof(string) } } };
            foreach (var camera in Cameras.Select(guid => Engine.GetEntity(guid)).OfType<Camera>())
            {
                table.Rows.Add(camera.Guid, camera.Manufacturer);
            }
            return Task.FromResult(new QueryCompletedEventArgs(table));
        }
    }

    /// <summary>
    /// Sent to the plug-in that lists CustomReportId; completes when that plug-in says so, with
    /// the rows it sent.
    /// </summary>
    public class CustomQuery : ReportQuery
    {
        internal CustomQuery(Engine engine) : base(engine)
        {
        }

        public Guid CustomReportId { get; set; }

        public string FilterData { get; set; }

        public List<Guid> QueryEntities { get; } = new();

        public int MessageId { get; internal set; }

        protected override Task<QueryCompletedEventArgs> RunAsync() => Engine.ReportManager.Send(this);

        /// <summary>
        /// Tells the plug-in that the sender no longer waits for the last message sent.
        /// </summary>
        public void Cancel() => Engine.ReportManager.Cancel(this);
    }
}

namespace Genetec.Sdk.Queries.Video
{
    /// <summary>
    /// No video is held, so the answer has the thumbnail columns and no rows.
    /// </summary>
    public class VideoThumbnailQuery : ReportQuery
    {
        internal VideoThumbnailQuery(Engine engine) : base(engine)
        {
        }

        /// <summary>
        /// Ignores every argument in this stub, so RunAsync answers with no rows whatever ranges
        /// were added. In the SDK, each added range asks for thumbnails of that camera.
        /// </summary>
        public void AddTimestampRange(Guid camera, DateTime start, DateTime end, int count, int width)
        {
        }

        protected override Task<QueryCompletedEventArgs> RunAsync()
        {
            var table = new DataTable { Columns = { { "Timestamp", typeof(DateTime) }, { "LatestFrame", typeof(DateTime) }, { "Thumbnail", typeof(byte[]) } } };
            return Task.FromResult(new QueryCompletedEventArgs(table));
        }
    }
}

namespace Genetec.Sdk.EventsArgs
{
    public class ReportQueryReceivedEventArgs : EventArgs
    {
        public ReportQueryReceivedEventArgs(ReportQuery query, int messageId, Guid querySource)
        {
            Query = query;
            MessageId = messageId;
            QuerySource = querySource;
        }

        public ReportQuery Query { get; }

        public int MessageId { get; }

        public Guid QuerySource { get; }
    }

    public class ReportQueryCancelledEventArgs : EventArgs
    {
        public ReportQueryCancelledEventArgs(Guid queryId, int messageId)
        {
            QueryId = queryId;
            MessageId = messageId;
        }

        public Guid QueryId { get; }

        public int MessageId { get; }
    }
}
