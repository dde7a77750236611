// Part of the Revit stand-in (RevitAPIUI.dll): the session a command runs in.

using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>Сеанс Revit з боку інтерфейсу: застосунок і активний документ.</summary>
    public class UIApplication
    {
        /// <summary>Сеанс над застосунком; активного документа ще немає.</summary>
        public UIApplication(Autodesk.Revit.ApplicationServices.Application app)
        {
            Application = app ?? throw new System.ArgumentNullException(nameof(app));
        }

        /// <summary>Застосунок (документи, версія, шаблони).</summary>
        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        /// <summary>Активний документ або null. Задає його хост, що відкрив документ.</summary>
        public UIDocument ActiveUIDocument { get; set; }
    }

    /// <summary>Документ, відкритий в інтерфейсі.</summary>
    public class UIDocument
    {
        /// <summary>Обгортає документ.</summary>
        public UIDocument(Document document)
        {
            Document = document ?? throw new System.ArgumentNullException(nameof(document));
        }

        /// <summary>Сам документ.</summary>
        public Document Document { get; }
    }

    /// <summary>Те, що Revit передає команді.</summary>
    public class ExternalCommandData
    {
        /// <summary>Дані команди в сеансі application.</summary>
        public ExternalCommandData(UIApplication application)
        {
            Application = application ?? throw new System.ArgumentNullException(nameof(application));
        }

        /// <summary>Сеанс, у якому виконується команда.</summary>
        public UIApplication Application { get; }
    }
}
