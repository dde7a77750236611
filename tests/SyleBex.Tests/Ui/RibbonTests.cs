/*
 * Starts the add-in twice on one ribbon and expects a single tab holding two identical panels.
 * Each panel has push buttons for the file and folder commands, and each button's assembly path
 * and class name must resolve, by reflection, to an IExternalCommand.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using SyleBex.RevitAddin;
using Xunit;

namespace SyleBex.Tests.Ui
{
    public class RibbonTests
    {
        [Fact]
        public void OnStartup_AddsPanelWithBoundButtons_AlsoIntoAnExistingTab()
        {
            var ribbon = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, new DesktopApp().OnStartup(ribbon));
            // Друга вкладка SyleBex кидає виняток; додаток ловить його й додає панель у наявну.
            Assert.Equal(Result.Succeeded, new DesktopApp().OnStartup(ribbon));

            // Only one tab exists after both startups, so the second panel went into the existing
            // tab.
            Assert.Equal(new[] { DesktopApp.TabName }, ribbon.GetRibbonTabNames());
            var panels = ribbon.GetRibbonPanels(DesktopApp.TabName);
            Assert.Equal(2, panels.Count);
            foreach (RibbonPanel panel in panels)
            {
                Assert.Equal("Сімейства", panel.Name);
                var buttons = panel.GetItems().Cast<PushButton>().ToList();
                Assert.Equal(new[] { typeof(BuildFromFileCommand).FullName, typeof(BuildFolderCommand).FullName },
                             buttons.Select(b => b.ClassName));
                // Як Revit: команда знаходиться за шляхом збірки й назвою класу.
                Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(
                    Assembly.LoadFrom(b.AssemblyName).GetType(b.ClassName, true))));
                // Either the label or the tooltip must be non-blank.
                Assert.All(buttons, b => Assert.False(string.IsNullOrWhiteSpace(b.ItemText + b.ToolTip)));
            }
        }
    }
}
