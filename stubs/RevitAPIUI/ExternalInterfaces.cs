// Part of the Revit stand-in (RevitAPIUI.dll): the add-in's entry points and their result.

namespace Autodesk.Revit.UI
{
    /// <summary>Чим закінчилася команда або запуск додатка.</summary>
    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled,
    }

    /// <summary>Додаток, якому Revit дає стрічку під час запуску.</summary>
    public interface IExternalApplication
    {
        /// <summary>Викликається раз під час запуску Revit.</summary>
        Result OnStartup(UIControlledApplication application);

        /// <summary>Викликається під час закриття Revit.</summary>
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>Команда, яку запускає кнопка стрічки.</summary>
    public interface IExternalCommand
    {
        /// <summary>Виконує команду; при Failed Revit показує message.</summary>
        Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements);
    }
}
