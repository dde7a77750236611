/*
 * Smoke-tests the build's final stage, where the family is tried in a project. With an open metric
 * project, the sample recipe must connect a duct, write smoke.ifc into the result folder and leave
 * the project's element count unchanged. With no project, or with a recipe stripped of connectors,
 * the stage reports itself skipped and gives a reason.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using SyleBex.Domain.Bim.Rfa.Recipe;
using SyleBex.RevitAddin;
using Xunit;

namespace SyleBex.Tests
{
    public class SmokeProjectTests
    {
        [Fact]
        public void ConnectsADuctInTheOpenProjectWritesIfcAndLeavesTheProjectAsItWas()
        {
            var app = Support.NewApp();
            Document project = app.NewProjectDocument(UnitSystem.Metric);
            // Counted before the build so the last assertion can show that nothing placed during
            // the smoke check stays in the project.
            int before = new FilteredElementCollector(project).Count();

            ExecResult r = Support.Build(Support.Sample(), app, project);

            SmokeReport smoke = r.Report.Smoke;
            Assert.Equal("ok", smoke.Status);
            Assert.True(smoke.IsConnected);
            Assert.True(smoke.IfcWritten);
            // A rectangular 100 × 40 mm section, so the bounding box below spans x −50…50 and y
            // −20…20.
            Assert.Equal(100, smoke.DuctWidthMm);
            Assert.Equal(40, smoke.DuctHeightMm);
            Assert.Null(smoke.DuctDiameterMm);
            // The duct runs 1000 mm up from the connector at z = 50 mm.
            Assert.Equal(new double[] { -50, -20, 50, 50, 20, 1050 }, smoke.DuctBboxMm);
            string ifc = File.ReadAllText(Path.Combine(r.Folder, "smoke.ifc"));
            Assert.Contains("IFCAIRTERMINAL", ifc);
            Assert.Contains("IFCDUCTSEGMENT", ifc);
            Assert.Equal(before, new FilteredElementCollector(project).Count());
        }

        [Fact]
        public void IsSkippedWithoutAProjectOrAConnector()
        {
            FamilyRecipe bare = Support.Sample();
            // Both the connectors and their expectation are dropped, so the recipe no longer asks
            // for any connector.
            bare.Connectors.Clear();
            bare.Expect.Connectors = null;
            var app = Support.NewApp();

            SmokeReport alone = Support.Build(Support.Sample(), app).Report.Smoke;
            SmokeReport noConnector = Support.Build(bare, app, app.NewProjectDocument(UnitSystem.Metric)).Report.Smoke;

            Assert.Equal("skipped", alone.Status);
            Assert.Contains("немає відкритого проєкту", alone.Reason);
            Assert.Equal("skipped", noConnector.Status);
            Assert.Contains("немає конектора", noConnector.Reason);
        }
    }
}
