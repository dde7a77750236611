/*
 * Drives RecipeExecutor.Run end to end through Support's test application, starting with a full
 * build whose family and report are checked and then loaded into a new project. It also covers
 * refusals: an unreadable, oversized or rule-breaking recipe, a format for another Revit, and a
 * family already open at the output path. The fallback from the template folder to a picked
 * template is tested too, as is removing a previous run's outputs.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using SyleBex.Domain.Bim.Rfa.Recipe;
using SyleBex.RevitAddin;
using Xunit;

namespace SyleBex.Tests
{
    public class RecipeExecutorTests
    {
        [Fact]
        public void BuildsFamilyAndWritesReportWithParametersTypesAndFormulas()
        {
            ExecResult r = Support.Build(Support.Sample());

            Assert.Null(r.Error);
            Assert.True(File.Exists(r.RfaPath));
            Assert.True(File.Exists(r.ReportPath));
            RfaReport report = r.Report;
            Assert.True(report.FamilyShared);
            Assert.Equal("R2024", report.Format);
            // A SHA-256 digest written in hex is 64 characters long.
            Assert.Equal(64, report.RecipeSha256.Length);
            // The recorded hash equals that of the file on disk, so the report is completed after
            // the family's last save.
            Assert.Equal(RecipeFile.Sha256OfFile(r.RfaPath), report.RfaSha256);
            // The add-in build tag is exactly 12 lower-case hex characters.
            Assert.Matches("^[0-9a-f]{12}$", report.AddinBuild);

            ReportParam P(string name) => report.Parameters.Single(p => p.Name == name);
            Assert.Equal("200", P("Width").Value);
            // HalfWidth comes from its formula: 200 / 2 = 100.
            Assert.Equal("100", P("HalfWidth").Value);
            Assert.Equal("Width / 2", P("HalfWidth").Formula);
            Assert.Equal("15", P("Tilt").Value);
            Assert.Equal("300", P("Flow").Value);
            Assert.Equal("Steel", P("BodyMaterial").Value);
            Assert.Equal("SyleBex", P("Manufacturer").Value);
            // Built-in parameters are listed in the report under their Revit display name.
            Assert.Equal("IfcAirTerminal", report.Parameters.Single(p => p.Name == "Export Type to IFC As").Value);
            Assert.True(P("ProductCode").IsShared);
            Assert.Equal("6f1c1c4e-2b7a-4c1e-9a57-3f0d7a1e2b10", P("ProductCode").Guid);
            Assert.Equal("SB-200", P("ProductCode").Value);
            Assert.True(P("Datasheet").IsInstance);
            Assert.False(P("Width").IsShared);
            Assert.Null(P("Width").Guid);

            // The saved family holds the recipe's types only: the template's own type is gone.
            Document project = Support.NewApp().NewProjectDocument(UnitSystem.Metric);
            // LoadFamily needs a started transaction. It is never committed, so disposing it rolls
            // the load back.
            using (var t = new Transaction(project, "load"))
            {
                t.Start();
                Assert.True(project.LoadFamily(r.RfaPath, out Family family));
                Assert.Equal(new[] { "SB-200", "SB-300" },
                    family.GetFamilySymbolIds().Select(id => project.GetElement(id).Name).OrderBy(n => n));
            }
        }

        /// <summary>
        /// In order, the cases are: a missing file, one byte over RecipeFile.MaxBytes, and text
        /// that is not JSON. Then the JSON literal null, a version 2 recipe lacking content, and an
        /// unknown version that fails Check.
        /// </summary>
        [Theory]
        [InlineData(null, "файла рецепта немає")]
        [InlineData("huge", "файл рецепта завеликий")]
        [InlineData("<recipe/>", "файл не читається як рецепт SyleBex (JSON)")]
        [InlineData("null", "файл рецепта порожній")]
        [InlineData("{\"SchemaVersion\": 2, \"FamilyName\": \"X\"}", "рецепт пошкоджений")]
        [InlineData("{\"SchemaVersion\": 3, \"FamilyName\": \"X\"}", "рецепт не пройшов перевірку: невідома версія схеми рецепта 3")]
        public void RefusesARecipeThatCannotBeReadOrFailsTheRules(string content, string error)
        {
            string folder = Support.TempDir();
            string recipe = Path.Combine(folder, "recipe.json");
            // Zero bytes are enough here, because the size limit is applied before any parsing.
            if (content == "huge") File.WriteAllBytes(recipe, new byte[RecipeFile.MaxBytes + 1]);
            else if (content != null) File.WriteAllText(recipe, content);

            ExecResult r = RecipeExecutor.Run(Support.NewApp(), null, recipe, folder, null, new ExecLog());

            // StartsWith lets the message carry details after its fixed opening.
            Assert.StartsWith(error, r.Error);
            // The result's report still records the error, even though no report file is written.
            Assert.Equal(r.Error, r.Report.Error);
            Assert.Null(r.ReportPath);
        }

        [Fact]
        public void RefusesFormatOfAnotherRevitBeforeTouchingTheFolder()
        {
            // The sample targets R2024, so an application reporting Revit 2022 refuses it.
            ExecResult r = Support.Build(Support.Sample(), Support.NewApp("2022"));

            Assert.Contains("Revit 2024", r.Error);
            Assert.Null(r.RfaPath);
            // An empty Folder shows that the refusal came before the output folder was resolved.
            Assert.Equal("", r.Folder);
        }

        [Fact]
        public void RefusesFamilyOpenUnderTheSamePath()
        {
            var app = Support.NewApp();
            string folder = Support.TempDir();
            // The output goes to a subfolder named after the family, holding an .rfa file with the
            // same name.
            string family = Path.Combine(folder, "SB-Terminal");
            Directory.CreateDirectory(family);
            // Open under the same path in other case: Windows paths ignore case.
            app.NewFamilyDocument(Path.Combine(Support.Templates, "Metric Generic Model.rft"))
               .SaveAs(Path.Combine(family, "sb-terminal.rfa"), new SaveAsOptions());

            ExecResult r = RecipeExecutor.Run(app, null, Support.Write(Support.Sample(), folder), folder, null, new ExecLog());

            // The document saved above stays open in the app, so Run refuses to write over it.
            Assert.Contains("відкрите в Revit", r.Error);
        }

        [Fact]
        public void FallsBackToThePickedTemplateAndRefusesAHostedOne()
        {
            // The app's template folder is set to one that holds only the face-based template.
            string only = Support.TempDir();
            File.Copy(Path.Combine(Support.Templates, "Metric Generic Model face based.rft"), Path.Combine(only, "Metric Generic Model face based.rft"));
            var app = Support.NewApp(templates: only);

            // Three runs share one app: one with a picked non-hosted template, one with a picked
            // face-based template, and one with no picker at all.
            ExecResult picked = Support.Build(Support.Sample(), app, pickTemplate: () => Path.Combine(Support.Templates, "Metric Generic Model.rft"));
            ExecResult hosted = Support.Build(Support.Sample(), app, pickTemplate: () => Path.Combine(only, "Metric Generic Model face based.rft"));
            ExecResult none = Support.Build(Support.Sample(), app);

            Assert.Null(picked.Error);
            Assert.Contains("не годиться", hosted.Error);
            // Without a picker, the face-based template in the folder is not used and the run
            // fails.
            Assert.Contains("у теці шаблонів не знайдено", none.Error);
            // Refused templates are closed again; only nothing stays open.
            Assert.Empty(app.Documents);
        }

        [Fact]
        public void SecondRunRemovesTheFirstRunsOutputs()
        {
            var app = Support.NewApp();
            string folder = Support.TempDir();
            string recipe = Support.Write(Support.Sample(), folder);
            // The first run's result is ignored, since it is run only to leave outputs in the
            // folder.
            RecipeExecutor.Run(app, null, recipe, folder, null, new ExecLog());

            ExecResult again = RecipeExecutor.Run(app, null, recipe, folder, null, new ExecLog());

            Assert.Null(again.Error);
            // The second run logs the removal of both the family file and report.json, and still
            // succeeds.
            Assert.Contains(again.Report.Log, l => l.EndsWith("прибрано файл попереднього прогону: SB-Terminal.rfa"));
            Assert.Contains(again.Report.Log, l => l.EndsWith("прибрано файл попереднього прогону: report.json"));
        }
    }
}
