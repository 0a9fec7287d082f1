// Stand-in for the host's SDK (Genetec.Sdk): the engine that the host hands to its plug-ins,
// holding the entities the host gave it, and its report manager.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Queries.Video;

namespace Genetec.Sdk
{
    public enum EntityType { Camera }

    public enum ReportType { EntityConfiguration, VideoThumbnail, CameraConfiguration, Custom }

    public enum ReportQueryType { CustomReport }

    public enum ApplicationType { SecurityDesk }

    public enum ReportError { None, TooManyResults }

    public enum Severity { Info, Warning, Error }

    public interface IEngine
    {
        ReportManager ReportManager { get; }

        SecurityManager SecurityManager { get; }

        event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;

        event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;

        Entity GetEntity(Guid entityGuid);

        Entity GetEntity(Guid entityGuid, bool query);

        List<Entity> GetEntities(EntityType entityType);
    }

    public class Engine : IEngine
    {
        private readonly ConcurrentDictionary<Guid, Entity> _entities = new();

        public Engine()
        {
            ReportManager = new ReportManager(this);
        }

        public ReportManager ReportManager { get; }

        public SecurityManager SecurityManager { get; } = new();

        public event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;

        /// <summary>
        /// The host example never removes an entity, so this event is never raised.
        /// </summary>
        public event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved { add { } remove { } }

        public void AddEntity(Entity entity)
        {
            _entities[entity.Guid] = entity;
            EntitiesAdded?.Invoke(this, new EntitiesAddedEventArgs(new List<EntityUpdate> { new(entity.EntityType, entity.Guid) }));
        }

        public Entity GetEntity(Guid entityGuid) => GetEntity(entityGuid, false);

        /// <summary>
        /// Every entity is held here, so there is nothing further to query.
        /// </summary>
        public Entity GetEntity(Guid entityGuid, bool query) => _entities.TryGetValue(entityGuid, out var entity) ? entity : null;

        public List<Entity> GetEntities(EntityType entityType) => _entities.Values.Where(entity => entity.EntityType == entityType).ToList();
    }

    public class SecurityManager
    {
        /// <summary>
        /// Starts empty, so IsPrivilegeGranted answers false for every privilege until a caller
        /// adds it here. The SDK instead answers from the privileges of the user the engine is
        /// logged on as.
        /// </summary>
        public HashSet<Guid> GrantedPrivileges { get; } = new();

        public bool IsPrivilegeGranted(Guid privilege) => GrantedPrivileges.Contains(privilege);
    }

    public class EntityUpdate
    {
        public EntityUpdate(EntityType entityType, Guid entityGuid)
        {
            EntityType = entityType;
            EntityGuid = entityGuid;
        }

        public EntityType EntityType { get; }

        public Guid EntityGuid { get; }
    }

    public class EntitiesAddedEventArgs : EventArgs
    {
        public EntitiesAddedEventArgs(List<EntityUpdate> entities) => Entities = entities;

        public List<EntityUpdate> Entities { get; }
    }

    public class EntitiesRemovedEventArgs : EventArgs
    {
        public EntitiesRemovedEventArgs(List<EntityUpdate> entities) => Entities = entities;

        public List<EntityUpdate> Entities { get; }
    }

    /// <summary>
    /// One batch of rows that a plug-in sends back for the query in Request.
    /// </summary>
    public class ReportQueryResult
    {
        public ReportQueryResult(DataTable data, int count)
        {
            Data = data;
            Count = count;
        }

        public DataTable Data { get; }

        public int Count { get; }

        public ReportQuery Request { get; set; }

        public int MessageId { get; set; }

        public Guid QuerySource { get; set; }

        public Guid Sender { get; set; }

        public int BatchNumber { get; set; }
    }

    /// <summary>
    /// Creates queries, hands each custom query to the plug-in that serves its report, and collects
    /// the rows that plug-in sends until it reports the query completed.
    /// </summary>
    public class ReportManager
    {
        private readonly Engine _engine;
        private readonly List<Plugin.Plugin> _plugins = new();
        private readonly ConcurrentDictionary<int, (DataTable Rows, TaskCompletionSource<QueryCompletedEventArgs> Completion)> _pending = new();
        private readonly Guid _querySource = Guid.NewGuid();
        private int _lastMessageId;

        internal ReportManager(Engine engine)
        {
            _engine = engine;
        }

        public ReportQuery CreateReportQuery(ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.EntityConfiguration:
                    return new EntityConfigurationQuery(_engine);
                case ReportType.VideoThumbnail:
                    return new VideoThumbnailQuery(_engine);
                case ReportType.CameraConfiguration:
                    return new CameraConfigurationQuery(_engine);
                default:
                    return new CustomQuery(_engine);
            }
        }

        internal void Register(Plugin.Plugin plugin)
        {
            lock (_plugins)
            {
                _plugins.Add(plugin);
            }
        }

        private Plugin.Plugin PluginFor(CustomQuery query)
        {
            lock (_plugins)
            {
                return _plugins.FirstOrDefault(plugin => plugin.SupportedQueries.Contains(ReportQueryType.CustomReport)
                                                         && plugin.SupportedCustomReports.Contains(query.CustomReportId));
            }
        }

        internal Task<QueryCompletedEventArgs> Send(CustomQuery query)
        {
            var plugin = PluginFor(query);
            if (plugin == null)
            {
                return Task.FromResult(new QueryCompletedEventArgs(new DataTable(), false, ReportError.None, Severity.Warning, "No plug-in serves report " + query.CustomReportId));
            }
            query.MessageId = Interlocked.Increment(ref _lastMessageId);
            var completion = new TaskCompletionSource<QueryCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[query.MessageId] = (new DataTable(), completion);
            plugin.OnQueryReceived(new ReportQueryReceivedEventArgs(query, query.MessageId, _querySource));
            return completion.Task;
        }

        internal void Cancel(CustomQuery query)
        {
            PluginFor(query)?.OnQueryCancelled(new ReportQueryCancelledEventArgs(query.QueryId, query.MessageId));
        }

        public void SendQueryResult(ReportQueryResult result)
        {
            if (_pending.TryGetValue(result.MessageId, out var pending))
            {
                lock (pending.Rows)
                {
                    pending.Rows.Merge(result.Data);
                }
            }
        }

        /// <summary>
        /// The first completion of a message ends its query; a later one for it is ignored.
        /// </summary>
        public void SendQueryCompleted(int messageId, Guid querySource, Guid senderGuid, bool successful, ReportError error, Severity severity, string errorMessage)
        {
            if (_pending.TryRemove(messageId, out var pending))
            {
                lock (pending.Rows)
                {
                    pending.Completion.SetResult(new QueryCompletedEventArgs(pending.Rows, successful, error, severity, errorMessage));
                }
            }
        }
    }
}
