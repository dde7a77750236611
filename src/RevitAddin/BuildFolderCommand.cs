/*
 * Builds one family for each recipe file in a folder the user picks, then packs all results into a
 * single ZIP on the Desktop. It lists the folder's top-level *.json files, except report.json, in
 * ordinal order and creates the result subfolder inside that same folder. Each recipe then goes to
 * RecipeExecutor.Run with the open project, that subfolder, a template picker shared by all runs
 * and a new ExecLog. Errors and remarks are counted per recipe and collected into summary lines.
 * Finally the subfolder is zipped, and one dialog shows the totals, the per-recipe lines and where
 * the result went.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Кнопка «Зібрати теку рецептів»: збирає сімейство за кожним рецептом з обраної теки
    /// у підтеку «SyleBex-result» і пакує її в ZIP на Робочому столі.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class BuildFolderCommand : IExternalCommand
    {
        /// <summary>Назва підтеки результату.</summary>
        public const string ResultFolder = "SyleBex-result";

        /// <summary>Ім'я ZIP-файла результату на Робочому столі.</summary>
        public const string ResultZip = "SyleBex-result.zip";

        /// <summary>Збирає сімейство для кожного рецепта з обраної теки.</summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            Application app = uiApp.Application;

            string recipesFolder = BuildFromFileCommand.PickFolder(
                "Тека з рецептами SyleBex (*.json) — результат стане поруч, у «" + ResultFolder + "»");
            if (recipesFolder == null) return Result.Cancelled;

            // Ordinal ordering keeps the run order and summary order the same on any culture.
            // Files named report.json, in any letter case, are not treated as recipes.
            List<string> recipePaths = Directory.GetFiles(recipesFolder, "*.json")
                .Where(f => !string.Equals(Path.GetFileName(f), "report.json", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
            if (recipePaths.Count == 0)
            {
                TaskDialog.Show("SyleBex", "У теці «" + recipesFolder + "» немає жодного рецепта (*.json).");
                return Result.Cancelled;
            }

            string outputRoot = Path.Combine(recipesFolder, ResultFolder);
            // Does nothing if the subfolder already exists. Because GetFiles above reads only the
            // top level, JSON files written here are never picked up as recipes.
            Directory.CreateDirectory(outputRoot);

            // Шаблон питаємо лише один раз — вибір передається далі на решту збірок.
            bool asked = false;
            string template = null;
            // The flag is set before the dialog opens, so a cancelled pick caches null and later
            // recipes get null without being asked again.
            Func<string> pickTemplate = () =>
            {
                if (!asked)
                {
                    asked = true;
                    template = BuildFromFileCommand.PickFile("Шаблон сімейства (*.rft)|*.rft",
                                                             "SyleBex — шаблон 3D-сімейства");
                }
                return template;
            };

            Document active = uiApp.ActiveUIDocument?.Document;
            // Only a project document is passed on; a family document or no open document gives
            // null.
            Document openProject = active is { IsFamilyDocument: false } ? active : null;

            var summary = new List<string>();
            int failed = 0, withRemarks = 0;
            foreach (string recipePath in recipePaths)
            {
                // A new ExecLog per recipe makes each log's timestamps start at zero.
                ExecResult r = RecipeExecutor.Run(app, openProject, recipePath, outputRoot, pickTemplate, new ExecLog());
                // Remarks are counted only for runs without an error, so the two counts never
                // overlap. For example, with 5 recipes, 1 error and 2 runs with remarks, the
                // heading reads "Зібрано 4 з 5, із зауваженнями — 2".
                if (r.Error != null) failed++;
                else if (Outcome.HasRemark(r)) withRemarks++;
                summary.Add(Path.GetFileName(recipePath) + ": "
                    + (r.Error ?? ("зібрано" + (r.Report != null ? "; перевірочний проєкт — " + Outcome.Smoke(r.Report.Smoke) : ""))));
            }

            // Один ZIP-файл на Робочому столі.
            string zipPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ResultZip);
            string delivery;
            try
            {
                // ZipFile.CreateFromDirectory throws if the target file exists, so an earlier ZIP
                // is removed first.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                ZipFile.CreateFromDirectory(outputRoot, zipPath);
                delivery = "Надішліть файл «" + zipPath + "» і скриншоти — куди саме, каже сторінка «Сімейства Revit» SyleBex.";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught here; the message then points to the
                // folder instead of the ZIP.
                delivery = "ZIP не записано (" + ex.Message + ") — надішліть теку «" + outputRoot + "».";
            }

            new TaskDialog("SyleBex")
            {
                MainInstruction =
                    (failed == 0 ? "Зібрано всі " + recipePaths.Count
                                 : "Зібрано " + (recipePaths.Count - failed) + " з " + recipePaths.Count)
                    + (withRemarks > 0 ? ", із зауваженнями — " + withRemarks : ""),
                MainContent = string.Join("\n", summary) + "\n\n" + delivery,
            }.Show();
            // Returns Succeeded even when some recipes failed; failures are reported only in the
            // dialog.
            return Result.Succeeded;
        }
    }
}
