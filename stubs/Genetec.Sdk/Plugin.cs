// Stand-in for the host's SDK (Genetec.Sdk): the base of a server plug-in, and how the host
// describes, loads and starts it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Genetec.Sdk.EventsArgs;

namespace Genetec.Sdk.Plugin
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginPropertyAttribute : Attribute
    {
        public PluginPropertyAttribute(Type descriptorType) => DescriptorType = descriptorType;

        public Type DescriptorType { get; }
    }

    public class PluginStateEntry
    {
        public PluginStateEntry(string name, string message)
        {
            Name = name;
            Message = message;
        }

        public string Name { get; }

        public string Message { get; }
    }

    public abstract class PluginDescriptor
    {
        public abstract string Description { get; }

        public abstract string Name { get; }

        public abstract Guid PluginGuid { get; }

        public virtual string SpecificDefaultConfig => null;

        public virtual bool IsSingleInstance => false;

        public virtual List<string> ApplicationId => new();
    }

    public abstract class Plugin : IDisposable
    {
        private readonly ConcurrentDictionary<string, PluginStateEntry> _state = new();

        public IEngine Engine { get; private set; }

        /// <summary>
        /// The PluginGuid of the descriptor that the plug-in's PluginProperty names.
        /// </summary>
        public Guid PluginGuid { get; private set; }

        public virtual List<ReportQueryType> SupportedQueries => new();

        public virtual List<Guid> SupportedCustomReports => new();

        /// <summary>
        /// The latest entry of each name that the plug-in reported.
        /// </summary>
        public ICollection<PluginStateEntry> State => _state.Values;

        /// <summary>
        /// The host's part: hands the plug-in its engine, lets it receive that engine's queries, and
        /// tells it it is loaded.
        /// </summary>
        public void Load(Engine engine)
        {
            var property = (PluginPropertyAttribute)Attribute.GetCustomAttribute(GetType(), typeof(PluginPropertyAttribute));
            PluginGuid = ((PluginDescriptor)Activator.CreateInstance(property.DescriptorType)).PluginGuid;
            Engine = engine;
            engine.ReportManager.Register(this);
            OnPluginLoaded();
        }

        public void Start() => OnPluginStart();

        protected abstract void OnPluginLoaded();

        protected abstract void OnPluginStart();

        protected internal virtual void OnQueryReceived(ReportQueryReceivedEventArgs args)
        {
        }

        protected internal virtual void OnQueryCancelled(ReportQueryCancelledEventArgs args)
        {
        }

        protected void ModifyPluginState(PluginStateEntry entry) => _state[entry.Name] = entry;

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
