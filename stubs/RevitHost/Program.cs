// Part of the Revit stand-in: a host example that does Revit's part for an add-in and no more.
// Usage: RevitHost.exe PATH.addin [--project] [--version 2024]

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
    internal static class Program
    {
        /// <summary>Читає маніфест, запускає додатки, показує їхню стрічку; при закритті — OnShutdown.</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string manifest = args.FirstOrDefault(a => !a.StartsWith("--"));
            int v = Array.IndexOf(args, "--version");
            string version = v >= 0 && v + 1 < args.Length ? args[v + 1] : "2024";
            if (manifest == null || !File.Exists(manifest) || version.Length != 4)
            {
                Console.Error.WriteLine("Запуск: RevitHost.exe ФАЙЛ.addin [--project] [--version 2024]");
                return 2;
            }
            string templates = Path.Combine(Path.GetDirectoryName(typeof(RevitApp).Assembly.Location), "Templates");
            var app = new RevitApp(version, version.Substring(2) + ".0.0.0", templates);
            var uiApp = new UIApplication(app);
            if (args.Contains("--project"))
                uiApp.ActiveUIDocument = new UIDocument(app.NewProjectDocument(UnitSystem.Metric));

            // Кожен <AddIn Type="Application">: збірка відносно теки маніфесту, клас за повною назвою.
            var ribbon = new UIControlledApplication();
            string folder = Path.GetDirectoryName(Path.GetFullPath(manifest));
            // Only entries with Type="Application" are read. Revit lists Command entries under
            // External Tools, but this stub skips them. An exception while loading an add-in or
            // running its OnStartup ends the host, where Revit reports it for that add-in.
            var started = XDocument.Load(manifest).Root.Elements("AddIn")
                .Where(a => (string)a.Attribute("Type") == "Application")
                .Select(a => (IExternalApplication)Activator.CreateInstance(
                    Assembly.LoadFrom(Path.Combine(folder, (string)a.Element("Assembly")))
                            .GetType((string)a.Element("FullClassName"), true)))
                .Where(addin => addin.OnStartup(ribbon) == Result.Succeeded)
                .ToList();

            Application.EnableVisualStyles();
            var form = new Form
            {
                Name = "RevitHost",
                Text = "Revit " + version + " — замінник" + (uiApp.ActiveUIDocument != null ? " — проєкт" : " — без документа"),
                Width = 720,
                Height = 260,
            };
            var tips = new ToolTip { AutoPopDelay = 30000, ShowAlways = true };
            var status = new Label { Name = "Status", Dock = DockStyle.Bottom, Height = 22, Text = "Готово" };
            var tabsControl = new TabControl { Dock = DockStyle.Fill };
            foreach (string tab in ribbon.GetRibbonTabNames())
            {
                var page = new TabPage(tab) { Name = tab };
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill };
                foreach (RibbonPanel panel in ribbon.GetRibbonPanels(tab))
                {
                    var box = new GroupBox { Text = panel.Name, AutoSize = true };
                    var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Left = 6, Top = 18 };
                    // Only PushButton items get a control, so other ribbon item kinds do not
                    // appear here as they would in Revit.
                    foreach (PushButton item in panel.GetItems().OfType<PushButton>())
                    {
                        var button = new Button { Name = item.Name, Text = item.ItemText, Width = 120, Height = 64 };
                        tips.SetToolTip(button, item.ToolTip);
                        button.Click += (s, e) => status.Text = Run(item, uiApp);
                        buttons.Controls.Add(button);
                    }
                    box.Controls.Add(buttons);
                    row.Controls.Add(box);
                }
                page.Controls.Add(row);
                tabsControl.TabPages.Add(page);
            }
            form.Controls.Add(tabsControl);
            form.Controls.Add(status);
            form.FormClosed += (s, e) => started.ForEach(addin => addin.OnShutdown(ribbon));
            Application.Run(form);
            return 0;
        }

        /// <summary>Запускає команду кнопки; Failed або виняток — повідомлення, як у Revit.</summary>
        private static string Run(PushButton item, UIApplication uiApp)
        {
            string message = "";
            try
            {
                var command = (IExternalCommand)Activator.CreateInstance(
                    Assembly.LoadFrom(item.AssemblyName).GetType(item.ClassName, true));
                // The ElementSet is new and is never read afterwards. Elements that a failed
                // command adds to it are not highlighted, as they would be in Revit.
                Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                if (result == Result.Failed)
                    new TaskDialog("Revit") { MainInstruction = "Команда завершилася з помилкою", MainContent = message }.Show();
                return item.ClassName + ": " + result;
            }
            catch (Exception ex)
            {
                new TaskDialog("Revit") { MainInstruction = "Команда кинула виняток", MainContent = ex.GetType().FullName + ": " + ex.Message }.Show();
                return item.ClassName + ": виняток " + ex.GetType().Name;
            }
        }
    }
}
