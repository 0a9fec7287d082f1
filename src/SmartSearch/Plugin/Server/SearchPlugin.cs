/*
 * Answers custom report queries by running one metadata search per query and returning each hit as
 * a report row. OnQueryReceived registers a MetadataSearch and a cancellation source under the
 * query id and message id, wires the three callbacks and starts the search. Hits pass through
 * DoSearchResult, FillDataRow and GetAttributeDesc into a one-row table, while completion, too
 * many results and errors go through SendQueryCompleted. Completion and cancellation both end in
 * OnQueryFinished, and Dispose closes whatever is still registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Genetec.Sdk;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Plugin;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Server.Metadata;

namespace SmartSearch.Plugin.Server;

[PluginProperty(typeof(SearchPluginDescriptor))]
public class SearchPlugin : Genetec.Sdk.Plugin.Plugin
{
    /// <summary>
    /// Keeps a running search together with the source that cancels it, so finishing a query can
    /// stop both.
    /// </summary>
    private struct QueryParams
    {
        public MetadataSearch metadataSearch;
        public CancellationTokenSource cancelTokenSource;
    }
    
    /// <summary>
    /// Keyed by query id and message id. Entries are added on receipt and removed only by
    /// OnQueryFinished or Dispose, and a second query with an equal key is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid, int), QueryParams> _queries = new();

    /// <summary>
    /// Declares custom reports as the only query type handled.
    /// </summary>
    public sealed override List<ReportQueryType> SupportedQueries
    {
        get { return new List<ReportQueryType> { ReportQueryType.CustomReport }; }
    }

    public override List<Guid> SupportedCustomReports
    {
        get { return new() { SearchReportId.Value }; }
    }

    protected override void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        // Runs only when disposing: each open search is closed and the map is emptied, without
        // sending completion messages.
        foreach (var paramsPair in _queries)
        {
            paramsPair.Value.metadataSearch.Close();
        }
        _queries.Clear();
    }

    protected override void OnPluginLoaded()
    {
    }

    /// <summary>
    /// Reports a started state to the host once the plugin starts.
    /// </summary>
    protected override void OnPluginStart()
    {
        ModifyPluginState(new PluginStateEntry("PluginState", "Plugin started"));
    }

    /// <summary>
    /// Too many results still completes as successful, with warning severity. Like normal
    /// completion, it goes through SendQueryCompleted, so the entry is removed and the search
    /// closed.
    /// </summary>
    private void DoTooManyResult(ReportQueryReceivedEventArgs args)
    {
        SendQueryCompleted(args, true, ReportError.TooManyResults, Severity.Warning, null);
    }
    private void DoSearchCompleted(ReportQueryReceivedEventArgs args)
    {
        SendQueryCompleted(args, true, ReportError.None, Severity.Info, null);
    }
    
    /// <summary>
    /// Each hit is sent as its own one-row result, always with batch number 1. A row that cannot
    /// be filled ends the query as failed.
    /// </summary>
    private async Task DoSearchResult(ReportQueryReceivedEventArgs args, SearchMetadata metadata, bool needSnapshot)
    {
        // A fresh table is built for each hit, so rows never accumulate across hits.
        var dataTable = CreateDataTable();
        DataRow dataRow = dataTable.NewRow();
        try
        {
            await FillDataRow(dataRow, metadata, needSnapshot);
        }
        catch (Exception e)
        {
            // The exception message becomes the error text sent with the failed completion.
            SendQueryCompleted(args, false, ReportError.None, Severity.Error, e.Message);
            return;
        }
        dataTable.Rows.Add(dataRow);

        var result = new ReportQueryResult(dataTable, dataTable.Rows.Count)
        {
            Request = args.Query,
            MessageId = args.MessageId,
            QuerySource = args.QuerySource,
            Sender = PluginGuid,
            BatchNumber = 1
        };
        Engine.ReportManager.SendQueryResult(result);
    }

    /// <summary>
    /// The columns are, in order, the source Guid, start time, end time, attribute text and event
    /// time, followed by the thumbnail bytes. The thumbnail stays DBNull when no snapshot is
    /// requested.
    /// </summary>
    private DataTable CreateDataTable()
    {
        DataTable dataTable = new()
        {
            Columns =
            {
                { SearchColumnName.SourceId, typeof(Guid) },
                { SearchColumnName.StartTimestamp, typeof(DateTime) },
                { SearchColumnName.EndTimestamp, typeof(DateTime) },
                { SearchColumnName.Attribute, typeof(string) },
                { SearchColumnName.EventTimestamp, typeof(DateTime) }
            }
        };
        DataColumn thumbnail = dataTable.Columns.Add(SearchColumnName.Thumbnail, typeof(byte[]));
        thumbnail.AllowDBNull = true;
        return dataTable;
    }

    private async Task FillDataRow(DataRow row, SearchMetadata metadata, bool needSnapshot)
    {
        // The event time is never earlier than the start: a begin at 5 s and a trigger at 2 s give
        // 5 s, which is also the time used to fetch a frame.
        var triggerTime = metadata.triggerTime < metadata.beginTime
            ? metadata.beginTime
            : metadata.triggerTime;
        
        row[SearchColumnName.SourceId] = metadata.sourceId;
        row[SearchColumnName.StartTimestamp] = metadata.beginTime;
        row[SearchColumnName.EventTimestamp] = triggerTime;
        row[SearchColumnName.EndTimestamp] = metadata.endTime;
        row[SearchColumnName.Attribute] = GetAttributeDesc(metadata);
        // The thumbnail is the object's embedded base64 image if it has one; otherwise a frame
        // from the source at the clamped time is cropped around metadata.box. If neither is
        // available, the cell holds an empty array. Invalid base64 throws FormatException, which
        // DoSearchResult turns into a failed query.
        if (needSnapshot)
        {
            byte[] thumbnail = new byte[0];
            string strImage = ObjectData.GetObjectImage(metadata.objData);
            if (strImage != null && strImage != string.Empty)
            {
                thumbnail = Convert.FromBase64String(strImage);
            }
            else
            {
                byte[] buf = await Common.Common.GetThumbnail(Engine, metadata.sourceId, triggerTime, 1920);
                if (buf.Length != 0)
                {
                    thumbnail = JpegImageCropper.CropImage(buf, metadata.box, 90);
                }
            }
            
            row[SearchColumnName.Thumbnail] = thumbnail;
        }
    }

    /// <summary>
    /// Builds one line per known attribute in a fixed order, then drops the trailing newline with
    /// TrimEnd. An object that is neither a person nor a vehicle gives an empty string. Fields are
    /// checked only for null, so an empty string still produces a line with an empty value.
    /// Example: hat True and mask False give the two lines Hat: Yes and Face mask: No.
    /// </summary>
    private string GetAttributeDesc(SearchMetadata metadata)
    {
        string attrs = "";
        if (metadata.objData.objType == ObjType.ObjType_Human)
        {
            HumanData human = metadata.objData.human;
            if (human == null)
            {
                return attrs;
            }
            if (human.topColorName != null)
            {
                attrs = attrs + "Clothing upper color: " + human.topColorName + "\n";
            }

            if (human.bottomColorName != null)
            {
                attrs = attrs + "Clothing lower color: " + human.bottomColorName + "\n";
            }

            if (human.hat != BoolType.BoolType_None)
            {
                attrs = attrs + "Hat: " + ((human.hat == BoolType.BoolType_True) ? "Yes" : "No") + "\n";
            }

            if (human.glasses != BoolType.BoolType_None)
            {
                attrs = attrs + "Glasses: " + ((human.glasses == BoolType.BoolType_True) ? "Yes" : "No")  + "\n";
            }

            if (human.mask != BoolType.BoolType_None)
            {
                attrs = attrs + "Face mask: " + ((human.mask == BoolType.BoolType_True) ? "Yes" : "No")  + "\n";
            }

            if (human.gender != null )
            {
                attrs = attrs + "Gender: " + human.gender + "\n";
            }

            if (human.age != null )
            {
                attrs = attrs + "Age: " + human.age + "\n";
            }
            
        }
        else if (metadata.objData.objType == ObjType.ObjType_Vehicle)
        {
            VehicleData vehicle = metadata.objData.vehicle;
            if (vehicle == null)
            {
                return attrs;
            }
            if (vehicle.countryCode != null)
            {
                attrs = attrs + "Country/Region: " + vehicle.countryCode + "\n";
            }

            if (vehicle.region != null)
            {
                attrs = attrs + "Detection Region: " + vehicle.region + "\n";
            }

            if (vehicle.direction != VehicleDirection.VehicleDirection_None)
            {
                // Any direction other than None and Approach is written as Away.
                attrs = attrs + "Direction: " + ((vehicle.direction == VehicleDirection.VehicleDirection_Approach) ? "Approach" : "Away") + "\n";
            }

            if (vehicle.plateNumber != null)
            {
                attrs = attrs + "License Plate: " + vehicle.plateNumber + "\n";
            }

            if (vehicle.plateColor != null)
            {
                attrs = attrs + "Plate Color: " + vehicle.plateColor + "\n";
            }

            // A plate type outside the three listed adds no line.
            if (vehicle.plateType != PlateType.PlateType_None)
            {
                if (vehicle.plateType == PlateType.PlateType_White)
                {
                    attrs += "Plate Type: White List\n";
                }
                else if (vehicle.plateType == PlateType.PlateType_Black)
                {
                    attrs += "Plate Type: Black List\n";
                }
                else if (vehicle.plateType == PlateType.PlateType_Visitor)
                {
                    attrs += "Plate Type: Visitor\n";
                }
            }
            
            if (vehicle.speed != null )
            {
                attrs = attrs + "Speed: " + vehicle.speed + "\n";
            }

            if (vehicle.brand != null)
            {
                attrs = attrs + "Vehicle Brand: " + vehicle.brand + "\n";
            }

            if (vehicle.vehicleColor != null)
            {
                attrs = attrs + "Vehicle Color: " + vehicle.vehicleColor + "\n";
            }

            // A vehicle type not listed here, including None, adds no line.
            if (vehicle.vehicleType == VehicleType.VehicleType_Bicycle)
            {
                attrs += "Vehicle Type: Bicycle\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_Motorcycle)
            {
                attrs += "Vehicle Type: Motorcycle\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_Scooter)
            {
                attrs += "Vehicle Type: Scooter\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_Ambulance)
            {
                attrs += "Vehicle Type: Ambulance\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_FireEngine)
            {
                attrs += "Vehicle Type: FireEngine\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_Suv)
            {
                attrs += "Vehicle Type: SUV\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_Van)
            {
                attrs += "Vehicle Type: Van\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_Bus)
            {
                attrs += "Vehicle Type: Bus\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_Truck)
            {
                attrs += "Vehicle Type: Truck\n";
            }
            else if (vehicle.vehicleType == VehicleType.VehicleType_Car)
            {
                attrs += "Vehicle Type: Car\n";
            }
        }

        return attrs.TrimEnd();
    }
    
    /// <summary>
    /// Nothing awaits this async void method, so an exception is caught here and ends the query as
    /// failed. The query is registered before searching so that cancellation can find it.
    /// </summary>
    protected override async void OnQueryReceived(ReportQueryReceivedEventArgs args)
    {
        (Guid, int) key = (args.Query.QueryId, args.MessageId);
        var cancelTokenSource = new CancellationTokenSource();
        var metadataSearch = new MetadataSearch();
        QueryParams queryParams = new QueryParams
        {
            cancelTokenSource = cancelTokenSource,
            metadataSearch = metadataSearch
        };
        
        // If the same query and message pair is already registered, the new request is dropped
        // with no reply.
        if (!_queries.TryAdd(key, queryParams))
        {
            return;
        }

        try
        {
            // The callbacks are set before Search starts, so hits and completion from the search
            // reach this plugin.
            metadataSearch.SetSearchResultMethod(DoSearchResult);
            metadataSearch.SetTooManyResultsMethod(DoTooManyResult);
            metadataSearch.SetSearchCompletedMethod(DoSearchCompleted);

            // Returning from Search sends nothing; the query ends only through a callback, an
            // exception or cancellation.
            await metadataSearch.Search(Engine, args, cancelTokenSource.Token);
        }
        catch (Exception e)
        {
            SendQueryCompleted(args, false, ReportError.None, Severity.Error, e.Message);
        }
    }
    
    /// <summary>
    /// Local cleanup runs before the completion message is sent. The message is sent even when the
    /// entry was already removed, for example after a cancellation.
    /// </summary>
    private void SendQueryCompleted(ReportQueryReceivedEventArgs args, bool successful, ReportError reportError = ReportError.None, Severity severity = default, string? errorMessage = null)
    {
        OnQueryFinished(args.Query.QueryId, args.MessageId);
        Engine.ReportManager.SendQueryCompleted(args.MessageId, args.QuerySource, PluginGuid, successful, reportError, severity, errorMessage);
    }

    /// <summary>
    /// Cancellation only cleans up locally; no completion message is sent from here.
    /// </summary>
    protected override void OnQueryCancelled(ReportQueryCancelledEventArgs args)
    {
        OnQueryFinished(args.QueryId, args.MessageId);
    }

    /// <summary>
    /// Removes, cancels and closes the query. Both completion and cancellation reach here; only the
    /// call that removes the key goes on, so a second call for the same key does nothing.
    /// </summary>
    private void OnQueryFinished(Guid queryId, int messageId)
    {
        var key = (queryId, messageId);
        if (_queries.TryRemove(key, out var queryParams))
        {
            queryParams.cancelTokenSource.Cancel();
            queryParams.metadataSearch.Close();
        }
    }
}
