/*
 * Drives both ribbon commands through their real file and folder dialogs. DialogAnswers queues a
 * reply for each dialog in order and captures the text of every message box. Each test works in
 * its own temp folder, which Dispose deletes. Each test checks the returned Result, that every
 * queued answer was used, and the files written: one .rfa per buildable recipe and, for a folder
 * build, a result folder plus a zip on the Desktop.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SyleBex.Domain.Bim.Rfa.Recipe;
using SyleBex.RevitAddin;
using Xunit;

namespace SyleBex.Tests.Ui
{
    /// <summary>Команди кнопок крізь їхні справжні діалоги (Windows Forms під Xvfb).</summary>
    [Collection("Ui")]
    public class CommandTests : IDisposable
    {
        private readonly string temp = Support.TempDir();

        public void Dispose() => Directory.Delete(temp, true);

        /// <summary>
        /// Executes a command as Revit would, with a fresh application, an empty message and no
        /// selected elements.
        /// </summary>
        private static Result Run(IExternalCommand command)
        {
            var data = new ExternalCommandData(new UIApplication(Support.NewApp()));
            string message = "";
            return command.Execute(data, ref message, new ElementSet());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BuildFromFile_CancelledPicker_ReturnsCancelled(bool recipeChosen)
        {
            string recipe = Path.Combine(temp, "recipe.json");
            File.WriteAllText(recipe, "{}");
            // With no recipe chosen only the file picker is answered. With one chosen, the folder
            // picker is answered with null. Either way the command must stop before building.
            using var answers = recipeChosen
                ? new DialogAnswers(DialogAnswers.File(recipe), DialogAnswers.Folder(null))
                : new DialogAnswers(DialogAnswers.File(null));

            Assert.Equal(Result.Cancelled, Run(new BuildFromFileCommand()));
            answers.AssertAllAnswered();
        }

        [Fact]
        public void BuildFolder_WithoutRecipes_SaysSoAndCancels()
        {
            // report.json — самозвіт, а не рецепт.
            File.WriteAllText(Path.Combine(temp, "report.json"), "{}");
            // The folder picker returns the temp folder, then the single message box is
            // acknowledged.
            using var answers = new DialogAnswers(DialogAnswers.Folder(temp), DialogAnswers.Ok);

            Assert.Equal(Result.Cancelled, Run(new BuildFolderCommand()));
            answers.AssertAllAnswered();
            Assert.Contains("немає жодного рецепта", Assert.Single(answers.Texts));
            // Nothing was built, so the result folder must not even be created.
            Assert.False(Directory.Exists(Path.Combine(temp, BuildFolderCommand.ResultFolder)));
        }
   
        [Theory]
        [InlineData("{}", "Сімейство не зібрано")]
        [InlineData(null, "Сімейство зібрано\n")]
        [InlineData("overlap", "Сімейство зібрано, є зауваження\n")]
        public void BuildFromFile_BuildsIntoChosenFolder_AndSummarises(string recipeText, string instruction)
        {
            var sample = Support.Sample();
            // A plan line over another one makes Revit warn: built, with remarks.
            if (recipeText == "overlap") sample.PlanSymbols[0].Segs.Add(new RecipeSeg { From = new double[] { 0, 0 }, To = new double[] { 200, 100 } });
            // The broken recipe is just the text {} in broken.json. Otherwise the sample, with or
            // without the overlapping line, is written into the temp folder.
            string recipe = recipeText != "{}" ? Support.Write(sample, temp) : Path.Combine(temp, "broken.json");
            if (recipeText == "{}") File.WriteAllText(recipe, recipeText);
            string output = Directory.CreateDirectory(Path.Combine(temp, "out")).FullName;
            using var answers = new DialogAnswers(DialogAnswers.File(recipe), DialogAnswers.Folder(output), DialogAnswers.Ok);

            // Збій збірки доходить до користувача лише діалогом, команда — Succeeded.
            Assert.Equal(Result.Succeeded, Run(new BuildFromFileCommand()));
            answers.AssertAllAnswered();
            string shown = Assert.Single(answers.Texts);
            // Expected headings end in a newline, so the plain "built" heading cannot match the
            // "built, with remarks" one by prefix.
            Assert.StartsWith(instruction, shown);
            string[] text = shown.Split('\n');
            string[] rfa = Directory.GetFiles(output, "*.rfa", SearchOption.AllDirectories);
            Assert.Equal(recipeText == "{}" ? 0 : 1, rfa.Length);
            // The summary names the built file by its full path on a line of its own.
            if (rfa.Length == 1) Assert.Contains("Файл: " + rfa[0], text);
        }

        [Fact]
        public void BuildFolder_BuildsEachRecipe_AndPacksZipOnDesktop()
        {
            Support.Write(Support.Sample(), temp, "a.json");
            File.WriteAllText(Path.Combine(temp, "b.json"), "{}");
            string desktop = Directory.CreateDirectory(Path.Combine(temp, "Desktop")).FullName;
            // Mono reads the Desktop folder from XDG_DESKTOP_DIR on every call.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            // The variable is reset in finally, so a failed assertion cannot leak the redirected
            // Desktop into later tests.
            try
            {
                using var answers = new DialogAnswers(DialogAnswers.Folder(temp), DialogAnswers.Ok);
                Assert.Equal(Result.Succeeded, Run(new BuildFolderCommand()));
                answers.AssertAllAnswered();
                string[] text = Assert.Single(answers.Texts).Split('\n');
                // Only a.json, the sample, builds; b.json is the unparsable {}. One line per
                // recipe follows, a.json before b.json.
                Assert.Equal("Зібрано 1 з 2", text[0]);
                Assert.StartsWith("a.json: зібрано", text[1]);
                Assert.StartsWith("b.json: ", text[2]);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null); }

            using ZipArchive zip = ZipFile.OpenRead(Path.Combine(desktop, BuildFolderCommand.ResultZip));
            string[] packed = Directory.GetFiles(Path.Combine(temp, BuildFolderCommand.ResultFolder), "*", SearchOption.AllDirectories);
            Assert.Contains(packed, f => f.EndsWith(".rfa"));
            // Zero-length entries, such as directory entries, are not counted, so the packed files
            // must match the result folder's files in number.
            Assert.Equal(packed.Length, zip.Entries.Count(e => e.Length > 0));
        }
    }
}
