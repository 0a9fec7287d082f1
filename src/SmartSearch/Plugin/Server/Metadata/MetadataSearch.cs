/*
 * Runs a server-side search over recorded analytics metadata. Search reads each camera's metadata
 * stream across the query's time range, parses every frame into objects and merges them by object
 * guid into a shared dictionary, while PrepareSearchResultData, started in the background, polls
 * that dictionary every 50 ms. An entry not updated for over 3 seconds is taken out, checked
 * against the area, object-type and attribute filters, and handed to the result callback if it
 * matches. The callbacks are called without null checks, so they are set before Search. Polling
 * stops once parsing has ended and the dictionary is empty, on cancellation, on Close, or after
 * 500 results, and then the completion callback is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Media.Reader;
using Genetec.Sdk.Queries;
using SmartSearch.Plugin.Common;

namespace SmartSearch.Plugin.Server.Metadata
{
    public class MetadataSearch: IDisposable
    {
        /// <summary>
        /// The result callback receives the query, the finished object and the filter's Snapshot
        /// flag; it is awaited, whereas the other two callbacks are called synchronously.
        /// </summary>
        public delegate Task DealSearchResult(ReportQueryReceivedEventArgs args, SearchMetadata metadata, bool needSnapshot);

        public delegate void DealSearchCompleted(ReportQueryReceivedEventArgs args);

        public delegate void DealTooManyResults(ReportQueryReceivedEventArgs args);


        /// <summary>
        /// Objects still being tracked, keyed by the parser's object guid; Search adds and merges,
        /// the poll loop removes. Both sides also lock on the dictionary itself, so a whole frame's
        /// merge never interleaves with a removal.
        /// </summary>
        private readonly ConcurrentDictionary<string, SearchMetadata> _searchResults = new ConcurrentDictionary<string, SearchMetadata>();

        private readonly MetadataParser _metadataParser = new MetadataParser();

        /// <summary>
        /// True while Search is still reading streams; while it is set the poll loop keeps running
        /// even if the dictionary is briefly empty.
        /// </summary>
        private bool _metadataParsing;
        
        private DealSearchResult _dealSearchResult;
        private DealTooManyResults _dealTooManyResults;
        private DealSearchCompleted _dealSearchCompleted;

        /// <summary>
        /// Query state stored by Search and read by the poll loop, so one instance serves one
        /// search at a time.
        /// </summary>
        private CancellationToken _cancellationToken;
        private SearchReportFilterData _filterData;
        private ReportQueryReceivedEventArgs _queryArgs;
        
        /// <summary>
        /// Set by Close or on reaching the result limit; both the reading loop in Search and the
        /// poll loop stop on it.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Count of matched results sent so far; reaching MaxObjectCount (500) fires the
        /// too-many-results callback and finishes the search.
        /// </summary>
        private uint _currentObjectCount;
        private const int MaxObjectCount = 500;

        public MetadataSearch()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Stops both loops at their next check, without cancelling the token or waiting for them.
        /// </summary>
        public void Close()
        {
            _finished = true;
        }

        public void SetSearchResultMethod(DealSearchResult method)
        {
            _dealSearchResult = method;
        }

        public void SetTooManyResultsMethod(DealTooManyResults method)
        {
            _dealTooManyResults = method;
        }

        public void SetSearchCompletedMethod(DealSearchCompleted method)
        {
            _dealSearchCompleted = method;
        }

        private async void PrepareSearchResultData()
        {
            // The loop goes on while parsing is running or entries are still waiting, e.g. if
            // Search ends with 3 entries pending, polling continues until they age past 3 s and
            // are flushed.
            while ((_metadataParsing || _searchResults.Count != 0) && !_finished && _currentObjectCount < MaxObjectCount)
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                
                // One timestamp serves the whole pass; updateTime is also wall-clock milliseconds,
                // so an entry's age is the time since its last merge, not the span between frame
                // times.
                long nowTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Enumerating a ConcurrentDictionary while entries are removed is allowed; the
                // pass may or may not see entries that change during it.
                foreach (var item in _searchResults) {
                    // An entry older than 3000 ms, e.g. last merged at 10 000 and checked at 13
                    // 050, is treated as a finished object.
                    if (nowTime - item.Value.updateTime > 3000) {
                        // The entry is removed before filtering, so an object that fails the
                        // filter is gone for good. A later frame with the same guid starts a fresh
                        // entry. DealObjectData merges under the same lock, so the entry is taken
                        // out only between merges, and is left if a merge refreshed it since the
                        // test above.
                        lock (_searchResults)
                        {
                            if (nowTime - item.Value.updateTime <= 3000)
                            {
                                continue;
                            }
                            _searchResults.TryRemove(item.Key, out _);
                        }
                        if (CheckSearchFilter(item.Value))
                        {
                            // The callback is awaited before the next entry, so results go out one
                            // at a time and the count stays in step with them.
                            await _dealSearchResult(_queryArgs, item.Value, _filterData.Snapshot);
                            _currentObjectCount++;
                            if (_currentObjectCount >= MaxObjectCount)
                            {
                                // The 500th match reports too many results and sets _finished,
                                // which also ends Search's reading loop.
                                _dealTooManyResults(_queryArgs);
                                _finished = true;
                                break;
                            }
                        }
                    }
                }

                // A 50 ms pause between passes keeps the loop from spinning while Search is still
                // filling the dictionary.
                await Task.Delay(50);
            }

            _dealSearchCompleted(_queryArgs);
        }

        /// <summary>
        /// An object must first lie in the camera's selected area, then pass the attribute checks
        /// for the selected object type; any other object type never matches.
        /// </summary>
        private bool CheckSearchFilter(SearchMetadata data)
        {
            if (!CheckAreaFilter(data))
            {
                return false;
            }
            
            switch (_filterData.ObjectType) {
                case ObjType.ObjType_Vehicle:
                    return CheckVehicleFilter(data);
                    
                case ObjType.ObjType_Human:
                    return CheckHumanFilter(data);
                    
                default: 
                    return false;
            }
        }

        /// <summary>
        /// A camera with no area entry, or with an empty area list, accepts every object. Otherwise
        /// an object matches when any area of that camera contains any point of its path, e.g. a
        /// path touching one of two areas passes, while an object with no path points fails.
        /// </summary>
        private bool CheckAreaFilter(SearchMetadata data)
        {
            if (!_filterData.Areas.ContainsKey(data.sourceId))
            {
                return true;
            }

            List<Point> pathPoint = data.pathPoints;
            foreach (var pair in
                     _filterData.Areas.Where((item) => item.Key == data.sourceId))
            {
                if (!pair.Value.Any())
                {
                    return true;
                }

                if (pair.Value
                    .SelectMany(area => pathPoint, (area, it) => new { area, it })
                    .Where((a) => a.area.Contains(a.it))
                    .Select((a) => a.area).Any())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each criterion applies only when set: an empty list, or a false hat, glasses or mask
        /// flag, accepts any value. A set flag requires the attribute to be BoolType_True, so any
        /// other value fails.
        /// </summary>
        private bool CheckHumanFilter(SearchMetadata data)
        {
            HumanData humanData = data.objData.human;
            if (_filterData.TopColor.Any() && !_filterData.TopColor.Contains(humanData.topColorName))
            {
                return false;
            }
            
            if (_filterData.LowerColor.Any() && !_filterData.LowerColor.Contains(humanData.bottomColorName))
            {
                return false;
            }
            
            if (_filterData.Hat && humanData.hat != BoolType.BoolType_True) {
                return false;
            }
            
            if (_filterData.Glasses && humanData.glasses != BoolType.BoolType_True)
            {
                return false;
            }
            
            if (_filterData.Mask && humanData.mask != BoolType.BoolType_True)
            {
                return false;
            }
            
            if (_filterData.Gender.Any() && !_filterData.Gender.Contains(humanData.gender))
            {
                return false;
            }
            
            if (_filterData.Age.Any() && !_filterData.Age.Contains(humanData.age))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// As with the human checks, each list filter applies only when it is non-empty. The plate
        /// filter is a case-insensitive substring match, e.g. filter "ab1" matches plate "XAB123",
        /// and once a plate is given an object without a plate number fails.
        /// </summary>
        private bool CheckVehicleFilter(SearchMetadata data)
        {
            VehicleData vehicleData = data.objData.vehicle;
            if (_filterData.Country.Any() && !_filterData.Country.Contains(vehicleData.countryCode))
            {
                return false;
            }
            
            if (!string.IsNullOrEmpty(_filterData.Plate)) {
                if (vehicleData.plateNumber == null) {
                    return false;
                }

                if (!vehicleData.plateNumber.ToLower().Contains(_filterData.Plate.ToLower()))
                {
                    return false;
                }
            }
            
            if (_filterData.PlateColor.Any() && !_filterData.PlateColor.Contains(vehicleData.plateColor))
            {
                return false;
            }
            
            if (_filterData.PlateType.Any()  && !_filterData.PlateType.Contains(vehicleData.plateType))
            {
                return false;
            }
            
            if (_filterData.Region.Any()  && !_filterData.Region.Contains(vehicleData.region))
            {
                return false;
            }
            
            if (_filterData.Direction.Any()  && !_filterData.Direction.Contains(vehicleData.direction))
            {
                return false;
            }
            
            // Speed holds a mode and then a threshold. Mode 1 keeps vehicles strictly faster and
            // mode 2 strictly slower, while any other mode skips the test. The text speed has
            // "km/h" removed before parsing, e.g. mode 1 with threshold 80 accepts "85km/h" but
            // rejects "80km/h".
            uint speedMode = _filterData.Speed.First();
            uint speedValue = _filterData.Speed[1];
            try
            {

                switch (speedMode)
                {
                    case 1:  //Greater than
                        if (speedValue >= uint.Parse(vehicleData.speed.Replace("km/h", "")))
                            return false;
                        break;
                    
                    case 2: //Less than
                        if (speedValue <= uint.Parse(vehicleData.speed.Replace("km/h", "")))
                            return false;
                        break;
                }
            }
            catch (Exception)
            {
                return false;
            }

            if (_filterData.Brand.Any() && !_filterData.Brand.Contains(vehicleData.brand))
            {
                return false;
            }
            
            if (_filterData.VehicleColor.Any()  && !_filterData.VehicleColor.Contains(vehicleData.vehicleColor))
            {
                return false;
            }
            
            if (_filterData.VehicleType.Any()  && !_filterData.VehicleType.Contains(vehicleData.vehicleType))
            {
                return false;
            }
            
            if (_filterData.Direction.Any()  && !_filterData.Direction.Contains(vehicleData.direction))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts the poll loop before reading and then reads each camera in turn. _metadataParsing
        /// is set first, so the poll loop does not exit at once on the still-empty dictionary. If
        /// the query is not a CustomQuery, clearing the flag and returning lets the poll loop end
        /// and report completion.
        /// </summary>
        public async Task Search(IEngine engine, ReportQueryReceivedEventArgs args, CancellationToken token)
        {
            _queryArgs = args;
            _cancellationToken = token;
            _metadataParsing = true;
            // The poll task is not awaited; it runs alongside the reading below and calls the
            // completion callback itself.
            Task.Run(PrepareSearchResultData, token);
            CustomQuery query = args.Query as CustomQuery;
            if (query == null)
            {
                _metadataParsing = false;
                return;
            }
            // The filter is read before any frame is merged, because DealObjectData uses its
            // object type to drop other objects.
            _filterData = SearchReportFilterData.Deserialize(query.FilterData);
            foreach (Guid cameraId in query.QueryEntities)
            {
                if (token.IsCancellationRequested || _finished)
                {
                    break;
                }
                // Cameras that are missing, fail the manufacturer check or have no metadata stream
                // are skipped, and only a camera's first metadata stream is read.
                Camera camera = engine.GetEntity(cameraId, true) as Camera;
                if (camera == null) continue;
                if (!await CheckCameraType(engine, cameraId))
                {
                    continue;
                }
                var metadataStreamInfo = camera.MetadataStreams.FirstOrDefault();
                if (metadataStreamInfo == null) continue;
                using PlaybackStreamReader reader = PlaybackStreamReader.CreateReader(engine, camera.Guid, metadataStreamInfo.StreamId);
                // The reader is connected and then moved to the start of the query range before
                // any frame is read.
                await reader.ConnectAsync(token);
                await reader.SeekAsync(args.Query.TimeRange.DateTime, token);
                while (!token.IsCancellationRequested && !_finished)
                {
                    // A null frame is taken as the end of this camera's stream.
                    RawDataContent dataContent = await reader.ReadAsync(token);
                    if (dataContent == null)
                    {
                        break;
                    }

                    // The range end is rebuilt from the TimeSpan's day, hour, minute, second and
                    // millisecond parts, e.g. a start of 08:00 plus 1 h 30 min gives 09:30; a
                    // frame exactly at the end is still used.
                    DateTime endTime = args.Query.TimeRange.DateTime
                        .AddDays(args.Query.TimeRange.TimeSpan.Days)
                        .AddHours(args.Query.TimeRange.TimeSpan.Hours)
                        .AddMinutes(args.Query.TimeRange.TimeSpan.Minutes)
                        .AddSeconds(args.Query.TimeRange.TimeSpan.Seconds)
                        .AddMilliseconds(args.Query.TimeRange.TimeSpan.Milliseconds);
                    if (dataContent.FrameTime > endTime)
                    {
                        break;
                    }

                    // Frame bytes are decoded as UTF-8 text for the parser.
                    string data = Encoding.UTF8.GetString(dataContent.Data.ToArray());
                    if (_metadataParser == null)
                    {
                        break;
                    }
                    List<ObjectData> objectDatas = _metadataParser.ParseMetadata(data);
                    // The lock keeps a whole frame's merge apart from the poll loop's removal of
                    // stale entries.
                    lock (_searchResults)
                    {
                        DealObjectData(objectDatas, dataContent.FrameTime, cameraId);
                    }
                }
            }
            // Cleared only after every camera is done, so the poll loop can finish once the
            // remaining entries age out.
            _metadataParsing = false;
        }

        /// <summary>
        /// Merges one frame's objects of the filtered type into the tracked results, keyed by
        /// object guid, and is called under the dictionary lock. A known guid has its data combined
        /// with the new frame and its end time moved on; a new guid starts an entry whose begin,
        /// end and trigger times come from this frame. Every merged object gets a fresh updateTime,
        /// and its box centre goes to the front of its path, so path points run newest first.
        /// </summary>
        private void DealObjectData(List<ObjectData> objectDatas, DateTime dateTime, Guid cameraId)
        {
            foreach (ObjectData objectData in objectDatas) {
                if (objectData.objType != _filterData.ObjectType)
                {
                    continue;
                }

                long nowTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                SearchMetadata metadata;
                if (_searchResults.TryGetValue(objectData.guid, out metadata))
                {
                    // The combined data replaces objData here, so the likelihood test below
                    // compares the frame against the combined value.
                    metadata.objData = metadata.objData + objectData;
                    metadata.endTime = dateTime;
                    bool needUpdateSnapshot = objectData.likelihood > metadata.objData.likelihood;
                    // The first frame that carries a plate number sets the trigger time once
                    // through setTriggerTime; after that, only a higher likelihood moves it.
                    bool firstPlateFrame = objectData.vehicle.plateNumber != null && !metadata.setTriggerTime;
                    if (needUpdateSnapshot || firstPlateFrame)
                    {
                        metadata.objData.likelihood = objectData.likelihood;
                        // The trigger time is the frame time minus the analytics delay in
                        // milliseconds, e.g. a frame at 10:00:05.000 with analyticsTime 300 gives
                        // 10:00:04.700.
                        metadata.triggerTime = dateTime.AddMilliseconds(-objectData.analyticsTime);
                        if (firstPlateFrame)
                        {
                            metadata.setTriggerTime = true;
                        }
                    }
                    Rect rect = ObjectData.GetBoundingBox(objectData);
                    // The box is replaced on those same triggers, or when none is stored yet, but
                    // never by an empty box.
                    if ((needUpdateSnapshot || firstPlateFrame || Rect.Empty == metadata.box)&& Rect.Empty != rect)
                    {
                        metadata.box = rect;
                    }
                    
                }
                else
                {
                    metadata = new SearchMetadata()
                    {
                        sourceId = cameraId,
                        objData = objectData,
                        beginTime = dateTime,
                        endTime = dateTime,
                        triggerTime = dateTime.AddMilliseconds(-objectData.analyticsTime),
                        box = ObjectData.GetBoundingBox(objectData)
                    };
                } 
                
                metadata.updateTime = nowTime;

                Point rectCenter = GetRectCenter(objectData);
                // An object without a usable box adds no path point; Rect.Empty, with its infinite
                // position and negative-infinite size, gives a NaN centre.
                if (!Double.IsNaN(rectCenter.X)  && !Double.IsNaN(rectCenter.Y))
                {
                    metadata.pathPoints.Insert(0, rectCenter);
                }
                // The entry is assigned back in every case, which adds a new object and stores an
                // updated one under its guid.
                _searchResults[objectData.guid] = metadata;
            }
        }
        
        /// <summary>
        /// Reads the camera's configuration row and accepts the camera only when its Manufacturer
        /// text contains a fixed vendor name; a camera with no row is rejected.
        /// </summary>
        private async Task<bool> CheckCameraType(IEngine engine, Guid cameraId)
        {
            DataTable dataTable = await Common.Common.GetCameraConfigurations(engine, new List<Guid>() { cameraId });
            foreach (DataRow row in dataTable.Rows)
            {
                return row["Manufacturer"].ToString().Contains("Torvonix");
            }
            
            return false;
        }

        /// <summary>
        /// The centre of the bounding box, e.g. X 100, Y 50, width 40 and height 20 give (120, 60).
        /// </summary>
        private Point GetRectCenter(ObjectData metadata)
        {
            Rect rect = ObjectData.GetBoundingBox(metadata);
            double x = rect.X + rect.Width / 2.0;
            double y = rect.Y + rect.Height / 2.0;
            return new Point(x, y);
        }
    }
}
