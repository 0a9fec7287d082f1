/*
 * Checks how a metadata frame becomes ObjectData, how two ObjectData values combine, and how a
 * search filter survives serialization. The parser tests wrap an appearance fragment in a frame
 * built by the shared Recording helpers, parse it and read back the one object it yields. Each
 * theory row pins one input to the value the parser must produce. The merge test folds one object
 * into another with the plus operator, and the filter test round-trips a filter through Serialize
 * and Deserialize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using SmartSearch.Plugin;
using SmartSearch.Plugin.Server.Metadata;
using Xunit;
using static SmartSearch.Tests.Recording;

namespace SmartSearch.Tests
{
    public class MetadataParserTests
    {
        /// <summary>
        /// Puts the fragment in object "o" of the frame at second 0, so each parser test writes
        /// only the XML it is about.
        /// </summary>
        private static ObjectData Parse(string appearance) => Single(Frame(0, Object("o", appearance)));

        /// <summary>
        /// Assert.Single fails when the parser yields no object or more than one, so every fragment
        /// here must describe exactly one object.
        /// </summary>
        private static ObjectData Single(string frame) => Assert.Single(new MetadataParser().ParseMetadata(frame));

        /// <summary>
        /// The expected values read a likelihood above 1 as a percentage (95.5 becomes 0.955) and
        /// keep 0.8 and 1 as fractions; text that is not a number gives 0.
        /// </summary>
        [Theory]
        [InlineData("95.5", 0.955)]
        [InlineData("0.8", 0.8)]
        [InlineData("1", 1.0)]
        [InlineData("high", 0.0)]
        public void LikelihoodIsReadAsPercentOrFraction(string likelihood, double expected)
        {
            Assert.Equal(expected, Parse($"<tt:Class><tt:Type Likelihood=\"{likelihood}\">Human</tt:Type></tt:Class>").likelihood, 6);
        }

        /// <summary>
        /// The rows expect 17 to be Teenager, 59 Middle-aged and 60 Senior; a negative or
        /// non-numeric minimum leaves the age null.
        /// </summary>
        [Theory]
        [InlineData("12", "Child")]
        [InlineData("17", "Teenager")]
        [InlineData("39", "Adult")]
        [InlineData("59", "Middle-aged")]
        [InlineData("60", "Senior")]
        [InlineData("-1", null)]
        [InlineData("old", null)]
        public void AgeMinimumFallsIntoItsBucket(string min, string expected)
        {
            Assert.Equal(expected, Parse($"<tt:HumanFace><tt:Age><tt:Min>{min}</tt:Min></tt:Age></tt:HumanFace>").human.age);
        }

        [Fact]
        public void AccessoryWearIsTrueFalseOrUnknownInEitherNamespace()
        {
            // Hat and mask use the tt namespace and Opticals the fc one. Wear is matched
            // regardless of case, and a value that is neither true nor false gives BoolType_None.
            var human = Parse("<tt:HumanFace><fc:Accessory><tt:Hat><tt:Wear>TRUE</tt:Wear></tt:Hat><fc:Opticals><fc:Wear>false</fc:Wear></fc:Opticals>"
                              + "<tt:Mask><tt:Wear>maybe</tt:Wear></tt:Mask></fc:Accessory></tt:HumanFace>").human;

            Assert.Equal((BoolType.BoolType_True, BoolType.BoolType_False, BoolType.BoolType_None), (human.hat, human.glasses, human.mask));
        }

        /// <summary>
        /// The type is chosen from a name the text contains, so BlackList gives the black type and
        /// unknown text gives PlateType_None.
        /// </summary>
        [Theory]
        [InlineData("BlackList", PlateType.PlateType_Black)]
        [InlineData("White", PlateType.PlateType_White)]
        [InlineData("Visitor", PlateType.PlateType_Visitor)]
        [InlineData("us", PlateType.PlateType_None)]
        public void PlateTypeIsTakenFromTheNameItContains(string name, PlateType expected)
        {
            var data = Parse($"<tt:LicensePlateInfo><tt:PlateType>{name}</tt:PlateType></tt:LicensePlateInfo>");

            Assert.Equal((ObjType.ObjType_Vehicle, expected), (data.objType, data.vehicle.plateType));
        }

        [Fact]
        public void ShapeObjectTypeOverridesTheInfoSectionsAndTakesTheShapeBox()
        {
            // The vehicle section says car but the shape's ObjectType says Face, and the parser
            // must follow the shape.
            var data = Parse($"<tt:VehicleInfo><tt:Type>car</tt:Type></tt:VehicleInfo><tt:Shape>{Box(0, 0, 5000, 10000)}"
                             + "<tt:Extension><tt:ShapeDescriptorExtension><tt:ObjectType>Face</tt:ObjectType></tt:ShapeDescriptorExtension></tt:Extension></tt:Shape>");

            Assert.Equal(ObjType.ObjType_Human, data.objType);
            // The frame's scale of 0.0002 is halved to 0.0001, so 5000 becomes 0.5 and 10000
            // becomes 1.
            Assert.Equal(new Rect(0, 0, 0.5, 1), data.human.humanBox);
            Assert.Equal(new Rect(0, 0, 0.5, 1), ObjectData.GetBoundingBox(data));
        }

        [Fact]
        public void DeviationTimeComesFromTheFrameElseFromTheObjectData()
        {
            var item = "<tt:SimpleItem Name=\"DeviationTime\" Value=\"{0}\"/>";
            var frame = Frame(0, Object("o", "<tt:Data>" + string.Format(item, 120) + "</tt:Data>"));

            Assert.Equal(120u, Single(frame).analyticsTime);
            // The DeviationTime inserted after the Transformation element, 300, must win over the
            // object's own 120.
            Assert.Equal(300u, Single(frame.Replace("</tt:Transformation>", "</tt:Transformation>" + string.Format(item, 300))).analyticsTime);
        }

        [Fact]
        public void BoundingBoxIsScaledByHalfTheAbsoluteScaleOrEmptyWithoutOne()
        {
            var shape = $"<tt:Shape>{Box(100, 100, 300, 500)}<tt:Extension><tt:ShapeDescriptorExtension><tt:ObjectType>Vehicle</tt:ObjectType></tt:ShapeDescriptorExtension></tt:Extension></tt:Shape>";
            // Scale x is negative to show that only its absolute value counts.
            var scaled = Parse("<tt:Transformation><tt:Scale x=\"-0.004\" y=\"0.002\"/></tt:Transformation>" + shape);
            // Removing the frame's Transformation leaves the shape without any scale.
            var unscaled = Single(Frame(0, Object("o", shape)).Replace("<tt:Transformation><tt:Scale x=\"0.0002\" y=\"0.0002\"/></tt:Transformation>", ""));

            // Half of 0.004 is 0.002 and half of 0.002 is 0.001, so Box(100, 100, 300, 500) gives
            // left 0.2, top 0.1, width 200 × 0.002 = 0.4 and height 400 × 0.001 = 0.4.
            Assert.Equal(new Rect(0.2, 0.1, 0.4, 0.4), scaled.vehicle.vehicleBox);
            Assert.Equal(Rect.Empty, unscaled.vehicle.vehicleBox);
        }

        [Fact]
        public void NumbersAreReadWithDotsUnderACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, so these dotted numbers parse correctly
            // only if the parser ignores the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var data = Parse("<tt:Transformation><tt:Scale x=\"0.004\" y=\"0.002\"/></tt:Transformation>"
                                 + $"<tt:Shape>{Box(100, 100, 300, 500)}</tt:Shape><tt:Class><tt:Type Likelihood=\"95.5\">Human</tt:Type></tt:Class><tt:HumanBody/>");

                Assert.Equal(0.955, data.likelihood, 6);
                Assert.Equal(new Rect(0.2, 0.1, 0.4, 0.4), data.human.humanBox);
            }
            finally
            {
                // CurrentCulture belongs to the running thread, so it is restored in finally to
                // keep later tests on that thread from inheriting German formatting.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }

    public class ObjectDataMergeTests
    {
        [Fact]
        public void MergeKeepsKnownValuesAndTheLikelierColour()
        {
            var first = new ObjectData { objType = ObjType.ObjType_Human, likelihood = 0.9 };
            first.human.topColorName = "Red";
            first.human.topColorLikelihood = 60;
            first.human.bottomColorName = "Black";
            first.human.bottomColorLikelihood = 40;
            first.human.gender = "Male";
            first.human.hat = BoolType.BoolType_True;
            first.human.age = "Adult";
            var next = new ObjectData { objType = ObjType.ObjType_Vehicle, likelihood = 0.5 };
            next.human.topColorName = "Blue";
            next.human.topColorLikelihood = 60;
            next.human.bottomColorName = "White";
            next.human.bottomColorLikelihood = 70;
            next.human.gender = "-";
            next.human.age = "";

            // The operator changes and returns its left operand rather than building a new object,
            // which Assert.Same checks.
            var merged = first + next;

            Assert.Same(first, merged);
            // The object type comes from the right operand, while the likelihood stays at 0.9
            // instead of dropping to 0.5.
            Assert.Equal((ObjType.ObjType_Vehicle, 0.9), (merged.objType, merged.likelihood));
            // Top colours tie at 60, so Red stays; 70 beats 40, so the bottom becomes White. A
            // gender of "-" and an unset hat keep the known values, but the empty age replaces
            // Adult.
            Assert.Equal(("Red", "White", "Male", BoolType.BoolType_True, ""), (merged.human.topColorName, merged.human.bottomColorName, merged.human.gender, merged.human.hat, merged.human.age));
        }
    }

    public class FilterDataTests
    {
        [Fact]
        public void FilterSurvivesItsJsonRoundTrip()
        {
            var camera = Guid.NewGuid();
            var filter = new SearchReportFilterData { ObjectType = ObjType.ObjType_Vehicle, Plate = "AB", Snapshot = true };
            filter.Areas[camera] = new List<Rect> { new(0.1, 0.2, 0.3, 0.4) };
            filter.Speed.AddRange(new uint[] { 2, 50 });
            filter.VehicleType.Add(VehicleType.VehicleType_Bus);

            var back = SearchReportFilterData.Deserialize(filter.Serialize());

            Assert.Equal((ObjType.ObjType_Vehicle, "AB", true), (back.ObjectType, back.Plate, back.Snapshot));
            Assert.Equal(filter.Areas[camera], back.Areas[camera]);
            Assert.Equal(filter.Speed, back.Speed);
            Assert.Equal(filter.VehicleType, back.VehicleType);
            // An empty string gives a default filter with ObjType_None instead of failing.
            Assert.Equal(ObjType.ObjType_None, SearchReportFilterData.Deserialize("").ObjectType);
        }
    }
}
