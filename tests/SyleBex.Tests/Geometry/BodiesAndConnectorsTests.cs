/*
 * Runs the sample recipe through Support.Build and compares the report with figures worked out by
 * hand: body volumes, bounding boxes, face count and connector placement and size. Further cases
 * cover a width direction that forces a quarter turn, an open free-form mesh that must be refused,
 * and overlapping plan lines that must become warnings.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using SyleBex.Domain.Bim.Rfa.Recipe;
using SyleBex.RevitAddin;
using Xunit;

namespace SyleBex.Tests.Geometry
{
    /// <summary>Тіла й конектори зразкового рецепта через RecipeExecutor.Run, перевірені за числами, порахованими вручну.</summary>
    public class BodiesAndConnectorsTests
    {
        [Fact]
        public void ReportsBodiesAndConnectorsAsComputedByHand()
        {
            ExecResult r = Support.Build(Support.Sample());

            // The report is read back from the JSON file that was written, not from the result, so
            // these checks also cover serialisation.
            Assert.Null(r.Error);
            RfaReport report;
            using (var stream = File.OpenRead(r.ReportPath))
            {
                report = (RfaReport)new DataContractJsonSerializer(typeof(RfaReport)).ReadObject(stream);
            }
            // Single fails the test if a body name is missing or repeated.
            ReportBody Body(string name) => report.Bodies.Single(b => b.Name == name);
            // Коробка 200×100×50 з отвором 100×40; диск R100×20 на висоті 100; тетраедр з ребром 100 від (0, 0, 200).
            Assert.Equal((200 * 100 - 100 * 40) * 50, Body("Box").VolumeMm3, 3);
            // Box: 20000 − 4000 = 16000 mm² times 50 gives 800000 mm³. Its bbox is centred on the
            // origin in plan and runs 0 to 50 high. Its 10 faces are 6 outer faces plus 4 hole
            // walls.
            Assert.Equal(new double[] { -100, -50, 0, 100, 50, 50 }, Body("Box").BboxMm);
            Assert.Equal(10, Body("Box").FaceCount);
            // Disc: π·100²·20 ≈ 628318.5 mm³, spanning z from 100 to 120.
            Assert.Equal(Math.PI * 100 * 100 * 20, Body("Disc").VolumeMm3, 3);
            Assert.Equal(new double[] { -100, -100, 100, 100, 100, 120 }, Body("Disc").BboxMm);
            // Tetra: a corner tetrahedron with three 100 mm legs holds 100³/6 ≈ 166666.7 mm³.
            Assert.Equal(100.0 * 100 * 100 / 6, Body("Tetra").VolumeMm3, 3);
            Assert.Equal(new double[] { 0, 0, 200, 100, 100, 300 }, Body("Tetra").SolidBboxMm);
            // The family bbox is the union of all three: x and y come from the disc, and z runs
            // from the box bottom to the tetra top.
            Assert.Equal(new double[] { -100, -100, 0, 100, 100, 300 }, report.BboxMm);

            ReportConnector hole = report.Connectors[0], round = report.Connectors[1];
            Assert.Equal("Rectangular", hole.Shape);
            // The rectangular connector sits at the centre of the box's top face, z 50, facing up,
            // with the hole's 100×40 size.
            Assert.Equal(new double[] { 0, 0, 50 }, hole.OriginMm);
            Assert.Equal(new double[] { 0, 0, 1 }, hole.Direction);
            Assert.Equal(new double[] { 1, 0, 0 }, hole.XDirection);
            Assert.Equal(100, hole.WidthMm);
            Assert.Equal(40, hole.HeightMm);
            Assert.Equal("SupplyAir", hole.SystemClassification);
            Assert.Equal("Out", hole.FlowDirection);
            Assert.Equal("Flow", hole.FlowParam);
            Assert.Equal("Round", round.Shape);
            // The round connector sits on top of the disc, at 100 + 20 = 120.
            Assert.Equal(new double[] { 0, 0, 120 }, round.OriginMm);
            Assert.Equal(new double[] { 0, 0, 1 }, round.Direction);
            Assert.Equal(150, round.DiameterMm);
            Assert.Equal("In", round.FlowDirection);
            Assert.Empty(report.Warnings);
        }

        [Fact]
        public void WidthAcrossTheConnectorsXAxisGetsTheQuarterTurn()
        {
            FamilyRecipe recipe = Support.Sample();
            // (0, 1, 0) is at right angles to the connector's X, which is (1, 0, 0) in the first
            // test, so the connector is turned 90°. Width, height and origin keep their values,
            // and only XDirection changes.
            recipe.Connectors[0].WidthDir = new double[] { 0, 1, 0 };

            ExecResult r = Support.Build(recipe);

            Assert.Null(r.Error);
            ReportConnector c = r.Report.Connectors[0];
            Assert.Equal(new double[] { 0, 1, 0 }, c.XDirection);
            Assert.Equal(100, c.WidthMm);
            Assert.Equal(40, c.HeightMm);
            Assert.Equal(new double[] { 0, 0, 50 }, c.OriginMm);
            Assert.Contains(r.Report.Log, l => l.EndsWith("поворот конектора 1: повернуто на 90°, вісь X уздовж ширини"));
        }

        [Fact]
        public void OpenFreeFormMeshIsRefused()
        {
            FamilyRecipe recipe = Support.Sample();
            // Четверта грань тетраедра не закриває його: сітка лишається відкритою.
            recipe.Bodies.Single(b => b.Name == "Tetra").ClosedFaces[3] = new double[] { 0, 0, 200, 0, 0, 300, 0, 50, 200 };

            ExecResult r = Support.Build(recipe);

            // The build stops with this exact message, and no family file path is returned.
            Assert.Equal("тіло «Tetra»: TessellatedShapeBuilder дав Mesh, а не Solid", r.Error);
            Assert.Null(r.RfaPath);
        }

        [Fact]
        public void OverlappingPlanLinesReachTheWarnings()
        {
            FamilyRecipe recipe = Support.Sample();
            // Відрізок на тій самій прямій, що й перша діагональ, і з її половиною спільно.
            recipe.PlanSymbols[0].Segs.Add(new RecipeSeg { From = new double[] { 0, 0 }, To = new double[] { 200, 100 } });

            ExecResult r = Support.Build(recipe);

            Assert.Null(r.Error);
            // Overlapping lines do not stop the build. The overlap text is reported among the
            // warnings under the plan-symbol prefix.
            Assert.Contains(r.Report.Warnings, w => w.StartsWith("символи плану:") && w.Contains("lines overlap"));
        }
    }
}
