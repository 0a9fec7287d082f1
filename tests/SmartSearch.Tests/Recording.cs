/*
 * Builds metadata lines in the ONVIF form that Program.AddCamera reads, and runs a whole search on
 * them. Frame puts object XML under a tt:Frame whose UtcTime is Start plus 60 plus the given
 * seconds. Object, Person and Vehicle build the objects, with Box, Color and Wear as their parts.
 * Search uses a fresh engine with one camera, starts the plug-in, queries the ten minutes from
 * Start and waits up to 20 seconds. Seconds maps the rows' start times back to the numbers given
 * to Frame.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Queries;
using HostExample;
using SmartSearch.Plugin;

namespace SmartSearch.Tests
{
    /// <summary>
    /// Builds metadata frames as a camera records them, and runs a search on them through the host
    /// example's engine and plug-in.
    /// </summary>
    internal static class Recording
    {
        /// <summary>
        /// Frame adds 60 seconds to this, so a frame of second 0 lands at 09:15 UTC, one minute
        /// into the ten-minute window that Search queries.
        /// </summary>
        public static readonly DateTime Start = new(2025, 7, 28, 9, 14, 0, DateTimeKind.Utc);

        /// <summary>
        /// A frame at 09:15 plus the given seconds; coordinates of 10000 make a whole image.
        /// </summary>
        public static string Frame(int second, params string[] objects) =>
            "<tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:bd=\"http://www.onvif.org/ver20/analytics/humanbody\" xmlns:fc=\"http://www.onvif.org/ver20/analytics/humanface\"><tt:VideoAnalytics>"
            + $"<tt:Frame UtcTime=\"{Start.AddSeconds(60 + second):yyyy-MM-ddTHH:mm:ss.fff}Z\"><tt:Transformation><tt:Scale x=\"0.0002\" y=\"0.0002\"/></tt:Transformation>"
            + string.Concat(objects) + "</tt:Frame></tt:VideoAnalytics></tt:MetadataStream>";

        /// <summary>
        /// Every object gets ObjectId 1, so two objects differ only by the GUID given.
        /// </summary>
        public static string Object(string guid, string appearance) =>
            $"<tt:Object ObjectId=\"1\" GUID=\"{guid}\"><tt:Appearance>{appearance}</tt:Appearance></tt:Object>";

        /// <summary>
        /// On the scale of 10000 to the whole image, Person's Box(1000, 1000, 3000, 9000) spans a
        /// fifth of the width and four fifths of the height.
        /// </summary>
        public static string Box(int left, int top, int right, int bottom) =>
            $"<tt:BoundingBox left=\"{left}\" top=\"{top}\" right=\"{right}\" bottom=\"{bottom}\"/>";

        /// <summary>
        /// The part becomes a bd: element name such as Tops or Bottoms, and the likelihood defaults
        /// to the text 80.
        /// </summary>
        public static string Color(string part, string name, string likelihood = "80") =>
            $"<bd:{part}><tt:Color><tt:ColorCluster><tt:Color Likelihood=\"{likelihood}\" ColorName=\"{name}\"/></tt:ColorCluster></tt:Color></bd:{part}>";

        public static string Wear(string accessory, string wear) => $"<tt:{accessory}><tt:Wear>{wear}</tt:Wear></tt:{accessory}>";

        /// <summary>
        /// Every argument goes into the XML as given, so a test can change one attribute and keep
        /// the rest at these defaults. A tt:Image element appears only when an image is passed.
        /// </summary>
        public static string Person(string guid, string top = "Red", string lower = "Black", string hat = "true", string glasses = "true", string mask = "true", string gender = "Male", int age = 30, string image = null) =>
            Object(guid, $"<tt:Shape>{Box(1000, 1000, 3000, 9000)}</tt:Shape><tt:HumanFace><tt:Age><tt:Min>{age}</tt:Min></tt:Age><tt:Gender>{gender}</tt:Gender>"
                         + $"<tt:Accessory>{Wear("Hat", hat)}{Wear("Opticals", glasses)}{Wear("Mask", mask)}</tt:Accessory></tt:HumanFace>"
                         + $"<tt:HumanBody><bd:Clothing>{Color("Tops", top)}{Color("Bottoms", lower)}</bd:Clothing>{(image == null ? "" : $"<tt:Image>{image}</tt:Image>")}</tt:HumanBody>");

        /// <summary>
        /// The plate and vehicle colors are written as __anyAttribute values. Direction, speed and
        /// region become tt:SimpleItem Name/Value pairs, and the speed text keeps its unit, as in
        /// 80km/h.
        /// </summary>
        public static string Vehicle(string guid, string plate = "XAB123", string plateType = "WhiteList", string country = "FRA", string plateColor = "Yellow", string type = "SUV",
                                     string brand = "Audi", string color = "Black", string direction = "Approach", string speed = "80km/h", string region = "2") =>
            Object(guid, $"<tt:LicensePlateInfo><tt:PlateNumber>{plate}</tt:PlateNumber><tt:PlateType>{plateType}</tt:PlateType><tt:CountryCode>{country}</tt:CountryCode>"
                         + $"<tt:Color __anyAttribute=\"{plateColor}\"/></tt:LicensePlateInfo><tt:VehicleInfo><tt:Type>{type}</tt:Type><tt:Brand>{brand}</tt:Brand>"
                         + $"<tt:Color __anyAttribute=\"{color}\"/></tt:VehicleInfo><tt:Data><tt:SimpleItem Name=\"VehicleDirection\" Value=\"{direction}\"/>"
                         + $"<tt:SimpleItem Name=\"VehicleSpeed\" Value=\"{speed}\"/><tt:SimpleItem Name=\"DetectionRegion\" Value=\"{region}\"/></tt:Data>");

        /// <summary>
        /// Runs one query over a single camera of the given manufacturer and returns its completion.
        /// </summary>
        public static QueryCompletedEventArgs Search(SearchReportFilterData filter, Guid camera, params string[] frames)
        {
            // A new engine per call keeps each search apart from the others. The camera always
            // gets the same fixed manufacturer and the name Lobby.
            var engine = new Engine();
            Program.AddCamera(engine, camera, "Torvonix IPC", "Lobby", frames);
            Program.StartPlugin(engine);
            // The serialized filter becomes FilterData, and the window runs from Start for ten
            // minutes.
            var query = Program.CreateQuery(engine, filter.Serialize(), Start, TimeSpan.FromMinutes(10), new[] { camera });
            var pending = query.BeginQuery(null, null);
            // After 20 seconds without completion the assert fails the test rather than letting it
            // block. EndQuery then rethrows the first exception of a faulted query.
            Xunit.Assert.True(((Task)pending).Wait(20000), "the query did not complete");
            return query.EndQuery(pending);
        }

        /// <summary>
        /// Each call draws a new random camera GUID.
        /// </summary>
        public static QueryCompletedEventArgs Search(SearchReportFilterData filter, params string[] frames) => Search(filter, Guid.NewGuid(), frames);

        /// <summary>
        /// The second after 09:15 at which each row's object was first seen, in order.
        /// </summary>
        public static int[] Seconds(QueryCompletedEventArgs result) =>
            result.Data.Rows.Cast<DataRow>().Select(row => (int)((DateTime)row["StartTimeStamp"] - Start).TotalSeconds - 60).OrderBy(second => second).ToArray();
    }
}
