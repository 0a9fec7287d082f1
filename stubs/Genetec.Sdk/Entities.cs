// Stand-in for the host's SDK (Genetec.Sdk): the entities the engine holds. A camera carries
// what the host knows of it: its manufacturer and its recorded metadata streams.
using System;
using System.Collections.Generic;
using Genetec.Sdk.Media.Reader;

namespace Genetec.Sdk.Entities
{
    public abstract class Entity
    {
        protected Entity(EntityType entityType, Guid guid, string name)
        {
            EntityType = entityType;
            Guid = guid;
            Name = name;
        }

        public EntityType EntityType { get; }

        public Guid Guid { get; }

        public string Name { get; }
    }

    public class Camera : Entity
    {
        public Camera(Guid guid, string name, string manufacturer) : base(EntityType.Camera, guid, name)
        {
            Manufacturer = manufacturer;
        }

        public string Manufacturer { get; }

        public List<MetadataStream> MetadataStreams { get; } = new();
    }

    public class MetadataStream
    {
        public Guid StreamId { get; } = Guid.NewGuid();

        /// <summary>
        /// The recorded frames of the stream.
        /// </summary>
        public List<RawDataContent> Frames { get; } = new();
    }
}
