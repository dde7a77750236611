/*
 * Builds a single family from one recipe file. The user picks the recipe file and then an output
 * folder, and cancelling either one returns Cancelled. RecipeExecutor.Run receives the open
 * project (if any), the output folder, a template picker that opens a file dialog each time it is
 * called, and a log. A dialog then shows a heading based on the error and remark state, and a body
 * from Summary. PickFile and PickFolder are internal so the folder command can reuse them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Кнопка «Зібрати з файла рецепта»: рецепт — один локальний JSON-файл, тека результату —
    /// на вибір користувача. Збирає RecipeExecutor.Run.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class BuildFromFileCommand : IExternalCommand
    {
        /// <summary>Збирає сімейство за обраним рецептом і показує підсумок.</summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;

            string recipePath = PickFile("Рецепт SyleBex (*.json)|*.json", "SyleBex — рецепт сімейства");
            if (recipePath == null) return Result.Cancelled;
            string outputFolder = PickFolder();
            if (outputFolder == null) return Result.Cancelled;

            // Відкритий проєкт (не сімейство) передається збирачу.
            Document active = uiApp.ActiveUIDocument?.Document;
            // A family document open in Revit is not passed on; only a project document is.
            Document openProject = active is { IsFamilyDocument: false } ? active : null;

            var log = new ExecLog();
            ExecResult result = RecipeExecutor.Run(
                app, openProject, recipePath, outputFolder,
                () => PickFile("Шаблон сімейства (*.rft)|*.rft",
                               "SyleBex — шаблон 3D-сімейства"),
                log);

            new TaskDialog("SyleBex")
            {
                // An error takes priority over remarks when choosing the heading.
                MainInstruction = result.Error != null
                    ? "Сімейство не зібрано"
                    : Outcome.HasRemark(result) ? "Сімейство зібрано, є зауваження" : "Сімейство зібрано",
                MainContent = Summary(result),
            }.Show();
            return Result.Succeeded;
        }

        /// <summary>Текст підсумку для діалогу.</summary>
        private static string Summary(ExecResult r)
        {
            var lines = new List<string>();
            if (r.Error != null) lines.Add(r.Error);
            if (r.RfaPath != null) lines.Add("Файл: " + r.RfaPath);
            // The check result and the warning count are shown only when there is both a report
            // and a built file.
            if (r.Report != null && r.RfaPath != null)
            {
                lines.Add("Перевірочний проєкт: " + Outcome.Smoke(r.Report.Smoke));
                lines.Add("Попереджень Revit: " + r.Report.Warnings.Count);
            }
            if (r.ReportPath != null) lines.Add("Самозвіт: " + r.ReportPath);
            // Folder defaults to an empty string, so this line appears only when Run set a folder.
            if (r.Folder.Length > 0)
                lines.Add("Надішліть вміст теки «" + r.Folder + "» разом зі скриншотами — куди саме, каже сторінка «Сімейства Revit» SyleBex.");
            return string.Join("\n", lines);
        }

        /// <summary>Вибір одного локального файла за фільтром через діалог Revit.</summary>
        internal static string PickFile(string filter, string title)
        {
            var dialog = new FileOpenDialog(filter) { Title = title };
            // Returns null when the dialog is not confirmed; callers treat null as cancel.
            if (dialog.Show() != ItemSelectionDialogResult.Confirmed) return null;
            ModelPath model = dialog.GetSelectedModelPath();
            // The dialog gives a ModelPath, which is converted to a plain path string the user
            // would recognise.
            return model != null ? ModelPathUtils.ConvertModelPathToUserVisiblePath(model) : null;
        }

        /// <summary>Вибір теки результату.</summary>
        private static string PickFolder() =>
            PickFolder("Куди зберегти сімейство, самозвіт і smoke.ifc (для кожного рецепта — своя підтека)");

        /// <summary>
        /// Вибір теки; початково пропонується тека «SyleBex» у Документах (створюється за потреби).
        /// </summary>
        internal static string PickFolder(string description)
        {
            // Personal is the user's Documents folder, so the default is a SyleBex folder there.
            string fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SyleBex");
            // An IOException while creating the default folder is ignored, so the folder dialog
            // still opens.
            try { Directory.CreateDirectory(fallback); } catch (IOException) { }
            using var dialog = new FolderBrowserDialog
            {
                Description = description,
                SelectedPath = fallback,
                ShowNewFolderButton = true,
            };
            // Returns null unless the user confirms with OK.
            if (dialog.ShowDialog() != DialogResult.OK) return null;
            return dialog.SelectedPath;
        }
    }
}
