// The host's part, played by a short example on the SDK stand-in: it gives the engine its cameras
// and recordings, loads and starts the search plug-in, sends it one query and prints the answer.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media.Reader;
using Genetec.Sdk.Queries;
using SmartSearch.Plugin;
using SmartSearch.Plugin.Server;

namespace HostExample
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 when fewer than four arguments are given, since a filter file, FROM, TO and at
        /// least one camera are all needed, and 0 once the query has completed, whatever its
        /// outcome.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: HostExample.exe FILTER.json FROM TO GUID,MANUFACTURER,NAME,RECORDING...");
                return 2;
            }
            var engine = new Engine();
            var cameras = new List<Guid>();
            // Each argument from the fourth on is split at its commas into GUID, manufacturer,
            // name and recording file path, and that file is read line by line.
            foreach (var camera in args.Skip(3).Select(spec => spec.Split(',')))
            {
                cameras.Add(AddCamera(engine, Guid.Parse(camera[0]), camera[1], camera[2], File.ReadAllLines(camera[3])).Guid);
            }
            // The cameras are added before the plug-in exists, so their EntitiesAdded events reach
            // no handler, and the plug-in can find them only among the entities the engine holds.
            var plugin = StartPlugin(engine);
            foreach (var state in plugin.State)
            {
                Console.WriteLine($"Plug-in state: {state.Name}: {state.Message}");
            }
            var from = ParseTime(args[1]);
            // The span is TO minus FROM: FROM 09:15Z and TO 09:25Z give a query of ten minutes
            // starting at 09:15 UTC.
            var query = CreateQuery(engine, File.ReadAllText(args[0]), from, ParseTime(args[2]) - from, cameras);
            // No callback is given, so EndQuery blocks until the plug-in reports the query
            // completed. When no registered plug-in lists the report, the query returns at once as
            // unsuccessful, with a warning.
            var completed = query.EndQuery(query.BeginQuery(null, null));
            foreach (DataRow row in completed.Data.Rows)
            {
                var thumbnail = row["Thumbnail"] is byte[] bytes ? bytes.Length + " bytes" : "none";
                Console.WriteLine($"Row: camera {row["SourceId"]}, start {row["StartTimeStamp"]:o}, event {row["EventTimestamp"]:o}, end {row["EndTimeStamp"]:o}, "
                                  + $"attribute [{row["Attribute"].ToString().Replace("\n", "; ")}], thumbnail {thumbnail}");
            }
            Console.WriteLine($"Completed: successful {completed.Successful}, error {completed.Error}, severity {completed.Severity}, message {completed.ErrorMessage ?? "none"}");
            plugin.Dispose();
            return 0;
        }

        /// <summary>
        /// With an offset, 09:15+02:00 gives 07:15 UTC. Text without an offset is read in the
        /// machine's local zone before it is converted.
        /// </summary>
        private static DateTime ParseTime(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).UtcDateTime;

        /// <summary>
        /// A camera with one metadata stream recorded from the given lines, one XML document each,
        /// timed by its tt:Frame UtcTime.
        /// </summary>
        public static Camera AddCamera(Engine engine, Guid guid, string manufacturer, string name, IEnumerable<string> recording)
        {
            var stream = new MetadataStream();
            // Blank lines are skipped, and every other line must be one whole XML document. First
            // throws when a line has no tt:Frame in the ONVIF schema namespace, and a Frame
            // without UtcTime throws too.
            foreach (var line in recording.Where(line => line.Trim().Length > 0))
            {
                var frame = XDocument.Parse(line).Descendants(XName.Get("Frame", "http://www.onvif.org/ver10/schema")).First();
                stream.Frames.Add(new RawDataContent(ParseTime(frame.Attribute("UtcTime").Value), Encoding.UTF8.GetBytes(line)));
            }
            // Camera takes the name before the manufacturer, which is the reverse of this method's
            // parameters.
            var camera = new Camera(guid, name, manufacturer);
            camera.MetadataStreams.Add(stream);
            engine.AddEntity(camera);
            return camera;
        }

        public static SearchPlugin StartPlugin(Engine engine)
        {
            var plugin = new SearchPlugin();
            // Load comes before Start because it hands over the engine and registers the plug-in
            // with the report manager. Without that registration, the query would find no plug-in.
            plugin.Load(engine);
            plugin.Start();
            return plugin;
        }

        public static CustomQuery CreateQuery(Engine engine, string filterData, DateTime start, TimeSpan span, IEnumerable<Guid> cameras)
        {
            var query = (CustomQuery)engine.ReportManager.CreateReportQuery(ReportType.Custom);
            // The report manager sends the query to the first registered plug-in that lists this
            // id among its custom reports. FilterData is passed on as the raw text of the filter
            // file.
            query.CustomReportId = SearchReportId.Value;
            query.FilterData = filterData;
            query.TimeRange.DateTime = start;
            query.TimeRange.TimeSpan = span;
            query.QueryEntities.AddRange(cameras);
            return query;
        }
    }
}
