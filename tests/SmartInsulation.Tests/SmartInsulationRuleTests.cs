/*
 * Each geometry test wraps a one-part recipe and a one-type library in a profile, passes it to the
 * planner or reads it directly, and checks band outlines, dash counts, corner ranges or stations.
 * The join and codec tests call static helpers and compare the resulting paths, options and type
 * fields as strings or values. Failing inputs are checked by the start of the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rocks.ArrayFamilyByPath;
using Xunit;

namespace SmartInsulation.Tests
{
    /// <summary>The rules behind the drawing: band offsets, corners, joins and the type library's text form (in millimetres).</summary>
    public class SmartInsulationRuleTests
    {
        /// <summary>
        /// Width 20, so a centred band spans 10 each side of the line.
        /// </summary>
        private static readonly SmartInsulationTypeDefinition Membrane = new SmartInsulationTypeDefinition("membrane", "Membrane", SmartInsulationMode.Waterproofing, 20, 10);
        /// <summary>
        /// Width 50, which the thermal corner test shows as the default radius.
        /// </summary>
        private static readonly SmartInsulationTypeDefinition Thermal = new SmartInsulationTypeDefinition("thermal", "Thermal", SmartInsulationMode.Thermal, 50, 40);

        private static InsulationPoint2 P(double x, double y) => new InsulationPoint2(x, y);

        private static SmartInsulationRecipe Recipe(SmartInsulationTypeDefinition type, InsulationDrawOptions options, params InsulationPoint2[] path)
            => new SmartInsulationRecipe { Parts = { new InsulationRecipePart { TypeId = type.Id, Path = path.ToList(), Options = options } } };

        /// <summary>
        /// The library holds only the part's type and makes it active, so the recipe's TypeId
        /// always resolves.
        /// </summary>
        private static SmartInsulationRecipeProfile Profile(SmartInsulationTypeDefinition type, InsulationDrawOptions options, params InsulationPoint2[] path)
            => new SmartInsulationRecipeProfile(Recipe(type, options, path), new SmartInsulationTypeLibrary(new[] { type }, type.Id), 1);

        // Locations and corners by value: Centered 0, AboveLine 1, BelowLine -1; Automatic 0, Square (Sharp) 1, Round 2.
        [Theory]
        [InlineData(0, -10, 10)]
        [InlineData(1, 0, 20)]
        [InlineData(-1, -20, 0)]
        public void TheLocationShiftsTheBandByHalfAWidthToItsSide(int location, double low, double high)
        {
            // Traced: centred gives -10 to 10 around y = 0, AboveLine moves the band up half the
            // width to 0 to 20, and BelowLine moves it down to -20 to 0. Rounding to nine places
            // absorbs floating error in the offsets.
            WaterproofRibbonPlan plan = SmartInsulationRecipePlanner.Waterproof(Profile(Membrane, new InsulationDrawOptions { Location = (InsulationLocation)location }, P(0, 0), P(1000, 0)), 0.3);
            IList<InsulationPoint2> outline = plan.Loops[0].Points;
            Assert.Equal(low, Math.Round(outline.Min(p => p.Y), 9));
            Assert.Equal(high, Math.Round(outline.Max(p => p.Y), 9));
            // A 1000 mm line gives ten dashes, in step with the type's second number, 10.
            Assert.Equal(10, plan.DashCount);
        }

        [Theory]
        [InlineData(0, 100, true, 50)]
        [InlineData(2, 200, true, 200)]
        [InlineData(1, 100, false, 0)]
        public void AThermalCornerIsRoundedByTheWidthByDefaultByTheRadiusWhenAskedAndNotWhenSharp(int corner, double radius, bool rounded, double expected)
        {
            // Automatic rounds the thermal bend with radius 50, the type's width; Round uses the
            // requested 200; Square gives no rounding and radius 0 even though 100 was asked.
            SmartInsulationRecipeProfile profile = Profile(Thermal, new InsulationDrawOptions { Corner = (InsulationCorner)corner, RadiusMillimeters = radius }, P(0, 0), P(1000, 0), P(1000, 1000));
            ThermalCornerRange range = profile.ThermalCorners.Single();
            Assert.Equal(rounded, range.Rounded);
            Assert.Equal(expected, Math.Round(range.Radius, 9));
        }

        [Fact]
        public void ARadiusInsideTheBandIsRefusedAndAWaterproofCornerStaysSharpByDefault()
        {
            // The requested radius of 20 is smaller than the 50 mm band, so building the profile
            // throws.
            ArgumentException refused = Assert.Throws<ArgumentException>(() => Profile(Thermal, new InsulationDrawOptions { Corner = InsulationCorner.Round, RadiusMillimeters = 20 }, P(0, 0), P(1000, 0), P(1000, 1000)));
            Assert.StartsWith("The requested corner radius does not fit", refused.Message);
            // A waterproof run keeps its corner point: no station lies off the two legs.
            SmartInsulationRecipeProfile profile = Profile(Membrane, new InsulationDrawOptions(), P(0, 0), P(1000, 0), P(1000, 1000));
            Assert.Contains(profile.Stations, s => s.Point.X == 1000 && s.Point.Y == 0);
            // Waterproofing types produce no thermal corner ranges at all.
            Assert.Empty(profile.ThermalCorners);
        }

        [Fact]
        public void JoiningMeetsTheNearestEndsAtTheLinesIntersectionAndReversingSwapsTheSide()
        {
            SmartInsulationRecipe first = Recipe(Membrane, new InsulationDrawOptions { Location = InsulationLocation.AboveLine }, P(10, 0), P(0, 0));
            SmartInsulationRecipe second = Recipe(Membrane, new InsulationDrawOptions(), P(12, -5), P(12, -20));
            var corner = new InsulationDrawOptions { Corner = InsulationCorner.Round, RadiusMillimeters = 3 };
            SmartInsulationRecipe joined = SmartInsulationRecipeJoiner.Join(first, second, corner, 1e-6);
            // The nearest ends are 10,0 and 12,-5. The lines y = 0 and x = 12 cross at 12,0, so
            // the first run is reversed to end there and the second continues down to 12,-20.
            Assert.Equal("0,0 12,0 12,-20", string.Join(" ", joined.Path.Select(p => p.X + "," + p.Y)));
            // The first run now runs the other way, so its band lies on the line's other side.
            Assert.Equal(InsulationLocation.BelowLine, joined.Parts[0].Options.Location);
            // The corner options passed to Join become the second part's entry options for the
            // bend where the runs meet.
            Assert.Equal(InsulationCorner.Round, joined.Parts[1].EntryOptions.Corner);
            // The inputs are left as they were.
            Assert.Equal(InsulationLocation.AboveLine, first.Parts[0].Options.Location);
            Assert.Equal(10, first.Parts[0].Path[0].X);
        }

        [Fact]
        public void RunsWithTwoEquallyNearEndPairsOrParallelEndsAreNotJoined()
        {
            var corner = new InsulationDrawOptions();
            // Both end pairs, 0,0 with 0,5 and 10,0 with 10,5, are 5 apart, so no single pair is
            // nearest.
            Assert.StartsWith("More than one endpoint pair", Assert.Throws<ArgumentException>(() => SmartInsulationRecipeJoiner.Join(
                Recipe(Membrane, corner, P(0, 0), P(10, 0)), Recipe(Membrane, corner, P(0, 5), P(10, 5)), corner, 1e-6)).Message);
            // The nearest ends are 10,0 and 12,1, but both runs are horizontal, so their lines
            // never meet.
            Assert.StartsWith("The selected terminal lines are parallel", Assert.Throws<ArgumentException>(() => SmartInsulationRecipeJoiner.Join(
                Recipe(Membrane, corner, P(0, 0), P(10, 0)), Recipe(Membrane, corner, P(12, 1), P(30, 1)), corner, 1e-6)).Message);
        }

        [Fact]
        public void TheTypeLibraryRoundTripsThroughItsTextAndDropsRowsItCannotUse()
        {
            // The first type's id and name contain the pipe and a newline, and its numbers carry
            // fractions and an explicit colour; all of these must survive the text form.
            var library = new SmartInsulationTypeLibrary(new[]
            {
                new SmartInsulationTypeDefinition("a|b", "Roof | 4 mm\nmembrane", SmartInsulationMode.Waterproofing, 4.25, 12.5, unchecked((int)0xFF3366CC)),
                Thermal
            }, "thermal");
            string text = SmartInsulationTypeCodec.Serialize(library);
            SmartInsulationTypeLibrary read = SmartInsulationTypeCodec.Deserialize(text);
            Assert.Equal("thermal", read.ActiveTypeId);
            Assert.Equal(library.Types.Select(t => t.Id + "/" + t.Name + "/" + t.Mode + "/" + t.WidthMillimeters + "/" + t.DensityPerMeter + "/" + t.ColorArgb),
                read.Types.Select(t => t.Id + "/" + t.Name + "/" + t.Mode + "/" + t.WidthMillimeters + "/" + t.DensityPerMeter + "/" + t.ColorArgb));
            // A row with an unknown mode is dropped; the active type then falls back to the first kept.
            string thermalRow = text.Split('\n').Single(r => r.StartsWith("TYPE|dGhlcm1hbA==", StringComparison.Ordinal));
            // Changing the field before the width of 50 from 0 to 2 gives that row a mode the
            // codec does not accept, so it is dropped when read.
            SmartInsulationTypeLibrary damaged = SmartInsulationTypeCodec.Deserialize(text.Replace(thermalRow, thermalRow.Replace("|0|50|", "|2|50|")));
            Assert.Equal("a|b", damaged.ActiveTypeId);
            // Only the first type is left, and it becomes the active type because the active
            // type's row was dropped.
            Assert.Single(damaged.Types);
            // Text whose header is not the codec's own throws instead of being read as an empty
            // library.
            Assert.Throws<InvalidOperationException>(() => SmartInsulationTypeCodec.Deserialize("SOMETHING-ELSE|1\n"));
        }
    }
}
