/*
 * Holds the criteria of a search report request and converts them to and from UTF-8 JSON with
 * DataContractJsonSerializer. The fields fall into three groups: general scope (object type,
 * rectangle lists per Guid, whether snapshots are wanted), person attributes and vehicle
 * attributes. List fields start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using SmartSearch.Plugin.Server.Metadata;

namespace SmartSearch.Plugin;

public class SearchReportFilterData
{
    /// <summary>
    /// A null or empty string gives a new filter with empty lists and default flags instead of an
    /// error; malformed JSON makes ReadObject throw.
    /// </summary>
    public static SearchReportFilterData Deserialize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return new SearchReportFilterData();
        }
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(value));
        return (SearchReportFilterData)Serializer.ReadObject(stream);
    }

    /// <summary>
    /// Creates its own serializer on every call, while Deserialize reuses the shared static one.
    /// </summary>
    public string Serialize()
    {
        var serializer = new DataContractJsonSerializer(typeof(SearchReportFilterData));
        using var stream = new MemoryStream();
        serializer.WriteObject(stream, this);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static readonly DataContractJsonSerializer Serializer = new(typeof(SearchReportFilterData));

    public ObjType ObjectType;
    public Dictionary<Guid, List<Rect>> Areas = new Dictionary<Guid, List<Rect>>();
    public bool Snapshot;

    public List<string> TopColor = new List<string>();
    public List<string> LowerColor = new List<string>();
    public List<string> Gender = new List<string>();
    public List<string> Age = new List<string>();
    public bool Hat;
    public bool Glasses;
    public bool Mask;

    public List<string> Country = new List<string>();
    public List<string> PlateColor = new List<string>();
    public string Plate;
    public List<PlateType> PlateType = new List<PlateType>();
    public List<uint> Speed = new List<uint>();
    public List<string> Brand = new List<string>();
    public List<string> VehicleColor = new List<string>();
    public List<VehicleType> VehicleType = new List<VehicleType>();
    public List<string> Region = new List<string>();
    public List<VehicleDirection> Direction = new List<VehicleDirection>();
}
