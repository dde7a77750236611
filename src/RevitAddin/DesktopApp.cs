using Autodesk.Revit.UI;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Додаток Revit: на вкладці SyleBex панель «Сімейства» з двома кнопками —
    /// зібрати з одного файла рецепта й з теки рецептів.
    /// </summary>
    public sealed class DesktopApp : IExternalApplication
    {
        /// <summary>Назва вкладки стрічки.</summary>
        public const string TabName = "SyleBex";

        /// <summary>Створює вкладку й панель кнопок.</summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // CreateRibbonTab throws if a tab with this name already exists, for instance when
            // another add-in made it first. The catch lets this panel join the existing tab.
            try { application.CreateRibbonTab(TabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { /* вкладка вже є — додаємо в неї */ }

            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Сімейства");

            // The button is bound to its command by this assembly's path and the command's full
            // type name. The first argument is the button's internal name and must differ from the
            // other button's.
            var fileButton = new PushButtonData(
                "SyleBexBuildFromFile",
                "Зібрати з\nфайла рецепта",
                typeof(DesktopApp).Assembly.Location,
                typeof(BuildFromFileCommand).FullName);
            fileButton.ToolTip =
                "Будує сімейство повітророзподільника (.rfa) за файлом рецепта SyleBex (*.json) "
              + "і пише самозвіт report.json поруч.";
            panel.AddItem(fileButton);

            var folderButton = new PushButtonData(
                "SyleBexBuildFolder",
                "Зібрати теку\nрецептів",
                typeof(DesktopApp).Assembly.Location,
                typeof(BuildFolderCommand).FullName);
            folderButton.ToolTip =
                "Будує сімейство за КОЖНИМ рецептом SyleBex (*.json) з обраної теки — кожне "
              + "у свою підтеку «SyleBex-result» — і пакує все в SyleBex-result.zip на Робочому столі: цей один файл і надсилається назад.";
            panel.AddItem(folderButton);

            return Result.Succeeded;
        }

        /// <summary>Нічого не звільняє.</summary>
        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }
}
