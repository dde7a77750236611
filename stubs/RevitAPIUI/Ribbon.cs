// Part of the Revit stand-in (RevitAPIUI.dll): ribbon tabs, panels and push buttons.

using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    /// <summary>Revit під час запуску: стрічка, до якої додатки додають вкладки й панелі.</summary>
    public class UIControlledApplication
    {
        // Tab name -> its panels, in creation order.
        private readonly List<KeyValuePair<string, List<RibbonPanel>>> tabs =
            new List<KeyValuePair<string, List<RibbonPanel>>>();

        /// <summary>Створює вкладку; друга вкладка з тією ж назвою — ArgumentException.</summary>
        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Назва вкладки порожня.");
            if (Find(tabName) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Вкладка «" + tabName + "» вже є.");
            tabs.Add(new KeyValuePair<string, List<RibbonPanel>>(tabName, new List<RibbonPanel>()));
        }

        /// <summary>Додає панель у наявну вкладку; немає вкладки — ArgumentException.</summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (string.IsNullOrWhiteSpace(panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Назва панелі порожня.");
            List<RibbonPanel> panels = Find(tabName)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Вкладки «" + tabName + "» немає.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        /// <summary>Панелі вкладки в порядку створення; немає вкладки — ArgumentException.</summary>
        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            new List<RibbonPanel>(Find(tabName)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Вкладки «" + tabName + "» немає."));

        /// <summary>Назви вкладок, створених додатками, у порядку створення.</summary>
        public IList<string> GetRibbonTabNames() => tabs.Select(t => t.Key).ToList();

        private List<RibbonPanel> Find(string tabName) =>
            tabs.FirstOrDefault(t => t.Key == tabName).Value;
    }

    /// <summary>Панель стрічки з кнопками.</summary>
    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        /// <summary>Назва панелі.</summary>
        public string Name { get; }

        /// <summary>Додає кнопку; внутрішня назва кнопки в панелі має бути своя.</summary>
        public RibbonItem AddItem(PushButtonData itemData)
        {
            if (itemData == null) throw new System.ArgumentNullException(nameof(itemData));
            if (items.Any(i => i.Name == itemData.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException(
                    "У панелі «" + Name + "» вже є кнопка «" + itemData.Name + "».");
            var button = new PushButton(itemData);
            items.Add(button);
            return button;
        }

        /// <summary>Кнопки панелі в порядку додавання.</summary>
        public IList<RibbonItem> GetItems() => new List<RibbonItem>(items);
    }

    /// <summary>Елемент панелі стрічки.</summary>
    public abstract class RibbonItem
    {
        /// <summary>Внутрішня назва.</summary>
        public string Name { get; protected set; }

        /// <summary>Напис на кнопці.</summary>
        public string ItemText { get; set; }

        /// <summary>Підказка.</summary>
        public string ToolTip { get; set; }
    }

    /// <summary>Кнопка, прив'язана до команди збіркою й класом.</summary>
    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        /// <summary>Шлях до збірки команди.</summary>
        public string AssemblyName { get; }

        /// <summary>Повна назва класу команди (IExternalCommand).</summary>
        public string ClassName { get; }
    }

    /// <summary>Опис кнопки, з якого панель робить PushButton.</summary>
    public class PushButtonData
    {
        /// <summary>Кнопка name з написом text, що запускає className зі збірки assemblyName.</summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Назва кнопки порожня.");
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        /// <summary>Внутрішня назва.</summary>
        public string Name { get; }

        /// <summary>Напис на кнопці.</summary>
        public string Text { get; set; }

        /// <summary>Шлях до збірки команди.</summary>
        public string AssemblyName { get; }

        /// <summary>Повна назва класу команди.</summary>
        public string ClassName { get; }

        /// <summary>Підказка.</summary>
        public string ToolTip { get; set; }
    }
}
