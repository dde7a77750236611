using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SyleBex.RevitAddin;
using Xunit;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace SyleBex.Tests.Ui
{
    /// <summary>Команди кнопок крізь їхні справжні діалоги (Windows Forms під Xvfb).</summary>
    [Collection("Ui")]
    public class CommandTests : IDisposable
    {
        private readonly string temp = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "sylebex-ui-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(temp, true);

        private static Result Run(IExternalCommand command)
        {
            string templates = Path.Combine(Path.GetDirectoryName(typeof(RevitApp).Assembly.Location), "Templates");
            var data = new ExternalCommandData(new UIApplication(new RevitApp("2024", "24.0.0.0", templates)));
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
            using var answers = new DialogAnswers(DialogAnswers.Folder(temp), DialogAnswers.Ok);

            Assert.Equal(Result.Cancelled, Run(new BuildFolderCommand()));
            answers.AssertAllAnswered();
            Assert.Contains("немає жодного рецепта", Assert.Single(answers.Texts));
            Assert.False(Directory.Exists(Path.Combine(temp, BuildFolderCommand.ResultFolder)));
        }
    }
}
