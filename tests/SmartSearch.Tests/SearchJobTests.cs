/*
 * Runs the search plugin end to end against recorded cameras and checks which objects a query
 * returns and how the query ends. Most tests pass a filter and metadata frames to the shared
 * Search helper and read back the seconds of the matching rows. The rest use Program to add
 * cameras to an Engine, start the plugin and create a query, then drive it through BeginQuery and
 * EndQuery. In the attribute tests each object differs from a fully matching one in a single
 * attribute, so a stray extra row points at the attribute the filter let through.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Genetec.Sdk;
using HostExample;
using SmartSearch.Plugin;
using SmartSearch.Plugin.Server.Metadata;
using Xunit;
using static SmartSearch.Tests.Recording;

namespace SmartSearch.Tests
{
    public class SearchJobTests
    {
        [Fact]
        public void HumanSearchPicksThePeopleWithEveryChosenAttribute()
        {
            var filter = new SearchReportFilterData { ObjectType = ObjType.ObjType_Human, Hat = true, Glasses = true, Mask = true };
            filter.TopColor.AddRange(new[] { "Red", "Green" });
            filter.LowerColor.Add("Black");
            filter.Gender.Add("Male");
            filter.Age.AddRange(new[] { "Adult", "Child" });

            // Person satisfies every condition here unless an argument overrides one. Frames 1 to
            // 7 each break one condition, p7 through an age of 65 that is neither Adult nor Child,
            // and frame 8 holds a vehicle, which the human object type excludes.
            var result = Search(filter, Frame(0, Person("p0")), Frame(1, Person("p1", top: "Blue")), Frame(2, Person("p2", lower: "White")),
                                Frame(3, Person("p3", hat: "false")), Frame(4, Person("p4", glasses: "false")), Frame(5, Person("p5", mask: "false")),
                                Frame(6, Person("p6", gender: "Female")), Frame(7, Person("p7", age: 65)), Frame(8, Vehicle("v8")));

            Assert.Equal(new[] { 0 }, Seconds(result));
            // The Attribute column lists the matched values one per line, in a fixed order.
            Assert.Equal("Clothing upper color: Red\nClothing lower color: Black\nHat: Yes\nGlasses: Yes\nFace mask: Yes\nGender: Male\nAge: Adult",
                         result.Data.Rows[0]["Attribute"]);
        }

        [Fact]
        public void VehicleSearchPicksTheVehiclesWithEveryChosenAttribute()
        {
            // The ab1 filter must match the default plate XAB123, so plate text is compared
            // regardless of case and as part of the plate.
            var filter = new SearchReportFilterData { ObjectType = ObjType.ObjType_Vehicle, Plate = "ab1" };
            filter.PlateColor.Add("Yellow");
            filter.PlateType.Add(PlateType.PlateType_White);
            filter.Country.Add("FRA");
            filter.Region.Add("2");
            filter.Direction.Add(VehicleDirection.VehicleDirection_Approach);
            // The first Speed entry picks the comparison and the second is the limit in km/h; the
            // results show 1 keeping speeds above the limit and 2 keeping speeds below it.
            filter.Speed.AddRange(new uint[] { 1, 60 });
            filter.Brand.Add("Audi");
            filter.VehicleColor.Add("Black");
            filter.VehicleType.Add(VehicleType.VehicleType_Suv);
            var frames = new[]
            {
                Frame(0, Vehicle("v0")), Frame(1, Vehicle("v1", plate: "XCD123")), Frame(2, Vehicle("v2", plateColor: "Blue")),
                Frame(3, Vehicle("v3", plateType: "BlackList")), Frame(4, Vehicle("v4", country: "DEU")), Frame(5, Vehicle("v5", region: "3")),
                Frame(6, Vehicle("v6", direction: "Away")), Frame(7, Vehicle("v7", speed: "60km/h")), Frame(8, Vehicle("v8", brand: "BMW")),
                Frame(9, Vehicle("v9", color: "White")), Frame(10, Vehicle("v10", type: "Truck")), Frame(11, Person("p11"))
            };

            var above = Search(filter, frames);
            filter.Speed[0] = 2;
            filter.Speed[1] = 70;
            var below = Search(filter, frames);

            // The default vehicle runs at 80km/h, above 60, so v0 passes, while v7 at exactly 60
            // does not.
            Assert.Equal(new[] { 0 }, Seconds(above));
            Assert.Equal("Country/Region: FRA\nDetection Region: 2\nDirection: Approach\nLicense Plate: XAB123\nPlate Color: Yellow\nPlate Type: White List\n"
                         + "Speed: 80km/h\nVehicle Brand: Audi\nVehicle Color: Black\nVehicle Type: SUV", above.Data.Rows[0]["Attribute"]);
            // Below a limit of 70, v0 at 80km/h now fails and v7 at 60km/h is the only match.
            Assert.Equal(new[] { 7 }, Seconds(below));
        }

        [Fact]
        public void AreaFilterKeepsObjectsWhoseBoxCentreIsInsideADrawnArea()
        {
            var camera = Guid.NewGuid();
            var filter = new SearchReportFilterData { ObjectType = ObjType.ObjType_Human };
            filter.Areas[camera] = new List<Rect> { new(0, 0, 0.5, 1) };
            // The box spans left to left + 2000 and 1000 to 9000. At the frame's scale "inside"
            // covers 0.1 to 0.3 with centre 0.2 and "outside" covers 0.7 to 0.9 with centre 0.8,
            // against an area that ends at x = 0.5.
            string At(string guid, int left) => Object(guid, $"<tt:Shape>{Box(left, 1000, left + 2000, 9000)}<tt:Extension><tt:ShapeDescriptorExtension><tt:ObjectType>Human</tt:ObjectType></tt:ShapeDescriptorExtension></tt:Extension></tt:Shape>");

            // This overload ties the frames to the camera id that keys Areas, so the area applies
            // to them.
            var result = Search(filter, camera, Frame(0, At("inside", 1000)), Frame(1, At("outside", 7000)));

            Assert.Equal(new[] { 0 }, Seconds(result));
        }

        [Fact]
        public void SnapshotCarriesTheImageEmbeddedInTheMetadata()
        {
            var filter = new SearchReportFilterData { ObjectType = ObjType.ObjType_Human };
            var frames = new[] { Frame(0, Person("p0", image: Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }))) };

            var without = Search(filter, frames);
            filter.Snapshot = true;
            var with = Search(filter, frames);

            // Without Snapshot the Thumbnail is DBNull, even though the metadata carries an image.
            Assert.Equal(DBNull.Value, without.Data.Rows[0]["Thumbnail"]);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, with.Data.Rows[0]["Thumbnail"]);
            // Speed 0, 0 lets through a vehicle that has no speed, and its snapshot is taken from
            // the Image inside VehicleInfo.
            var vehicle = Search(new SearchReportFilterData { ObjectType = ObjType.ObjType_Vehicle, Speed = { 0, 0 }, Snapshot = true },
                                 Frame(0, Object("v0", "<tt:VehicleInfo><tt:Type>Car</tt:Type><tt:Image>BQYH</tt:Image></tt:VehicleInfo>")));
            Assert.Equal(new byte[] { 5, 6, 7 }, vehicle.Data.Rows[0]["Thumbnail"]);
        }

        [Fact]
        public void AFrameOrImageThatCannotBeReadFailsTheQuery()
        {
            var filter = new SearchReportFilterData { ObjectType = ObjType.ObjType_Human, Snapshot = true };

            // Box(1000, 9000, 3000, 1000) puts the bottom above the top, and the frame is expected
            // to fail the query.
            var flippedBox = Search(filter, Frame(0, Object("p0", $"<tt:Shape>{Box(1000, 9000, 3000, 1000)}</tt:Shape><tt:HumanBody/>")));
            // With Snapshot on, an image that is not valid base64 fails the whole query rather
            // than leaving the thumbnail empty.
            var badImage = Search(filter, Frame(0, Person("p0", image: "not*base64")));

            Assert.Equal((false, Severity.Error), (flippedBox.Successful, flippedBox.Severity));
            Assert.Equal((false, Severity.Error), (badImage.Successful, badImage.Severity));
        }

        [Fact]
        public void OtherManufacturersAndFramesAfterTheRangeAreNotRead()
        {
            var engine = new Engine();
            // The frame at 600 s sits at the end of the ten-minute range, and the other camera has
            // a different manufacturer; neither may appear in the results.
            var ours = Program.AddCamera(engine, Guid.NewGuid(), "Torvonix", "Gate", new[] { Frame(0, Person("p0")), Frame(600, Person("late")) });
            var other = Program.AddCamera(engine, Guid.NewGuid(), "Acme", "Yard", new[] { Frame(1, Person("p1")) });
            Program.StartPlugin(engine);
            var query = Program.CreateQuery(engine, new SearchReportFilterData { ObjectType = ObjType.ObjType_Human }.Serialize(), Start, TimeSpan.FromMinutes(10), new[] { ours.Guid, other.Guid });

            var result = query.EndQuery(query.BeginQuery(null, null));

            Assert.Equal(new[] { 0 }, Seconds(result));
            Assert.Equal(ours.Guid, result.Data.Rows[0]["SourceId"]);
        }

        [Fact]
        public void PastTheCapTheQueryCompletesWithTooManyResults()
        {
            // A single frame holding 501 people exceeds the cap by one.
            var people = Enumerable.Range(0, 501).Select(i => Person("p" + i)).ToArray();

            var result = Search(new SearchReportFilterData { ObjectType = ObjType.ObjType_Human }, Frame(0, people));

            Assert.Equal(500, result.Data.Rows.Count);
            // The query still counts as successful and marks the cut-off with a TooManyResults
            // warning.
            Assert.Equal((true, ReportError.TooManyResults, Severity.Warning), (result.Successful, result.Error, result.Severity));
        }

        [Fact]
        public void CancelledQueryStopsCompletesAndIsUnregistered()
        {
            var engine = new Engine();
            var camera = Program.AddCamera(engine, Guid.NewGuid(), "Torvonix", "Gate", new[] { Frame(0, Person("p0")) });
            var plugin = Program.StartPlugin(engine);
            var query = Program.CreateQuery(engine, new SearchReportFilterData { ObjectType = ObjType.ObjType_Human }.Serialize(), Start, TimeSpan.FromMinutes(10), new[] { camera.Guid });

            var pending = query.BeginQuery(null, null);
            // The pause lets the query start before it is cancelled.
            Thread.Sleep(300);
            query.Cancel();
            // The result of BeginQuery is a Task, and the five-second wait fails the test if
            // cancelling does not end it.
            Assert.True(((System.Threading.Tasks.Task)pending).Wait(5000));
            var result = query.EndQuery(pending);

            Assert.Equal(0, result.Data.Rows.Count);
            // A cancelled query ends with no rows and no error rather than failing.
            Assert.Equal((true, ReportError.None), (result.Successful, result.Error));
            // The private _queries field is read through reflection to show that the finished
            // query was removed, so renaming that field breaks this test.
            var queries = (System.Collections.ICollection)typeof(SmartSearch.Plugin.Server.SearchPlugin).GetField("_queries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            Assert.Empty(queries);
        }
    }
}
