/*
 * Runs a throw-away check of a built family inside the user's open project and returns the outcome
 * as a SmokeReport. The family's first type is placed at the origin on the lowest level, and its
 * first connector is found. A duct is then drawn out of that connector and joined to it, with its
 * system and size taken from the recipe's first connector. The connection state, the duct's box
 * and its size are recorded before an IFC export is tried into the given folder. Once the
 * transaction is open, every path ends in the finally block, including skips and exceptions. The
 * caller's warnings list is handed to FailureCollector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Перевірочний проєкт: у відкритому проєкті завантажує зібране сімейство, ставить його,
    /// веде повітропровід від його конектора, перевіряє з’єднання й пише smoke.ifc. Транзакція
    /// завжди відкочується, тож проєкт користувача лишається, як був.
    /// </summary>
    public static class SmokeProject
    {
        /// <summary>Довжина перевірочного повітроводу, мм.</summary>
        public const double DuctLengthMm = 1000;

        /// <summary>
        /// The result's Status is "skipped", "failed" or "ok". Exceptions inside the transaction do
        /// not leave this method; they end up in Status and Reason. "ok" only means the steps ran,
        /// and whether the duct connected or the IFC was written is carried by their own fields.
        /// </summary>
        public static SmokeReport Run(Application app, Document openProject, FamilyRecipe recipe, string rfa, string folder, List<string> warnings, ExecLog log)
        {
            SmokeReport smoke = new SmokeReport();
            // Without a project, the method returns before any transaction exists, so nothing is
            // loaded.
            if (openProject == null)
            {
                smoke.Status = "skipped";
                smoke.Reason = "немає відкритого проєкту — відкрийте проєкт і зберіть знову";
                return smoke;
            }

            FailureCollector failures = new FailureCollector(warnings, "перевірочний проєкт");
            using (Transaction t = FailureCollector.Start(openProject, "SyleBex: перевірочний проєкт", failures))
            {
                try
                {
                    Family family;
                    // A false result or a null family both count as failure. RecipeException
                    // messages reach the report without an exception type prefix.
                    if (!openProject.LoadFamily(rfa, out family) || family == null)
                    {
                        throw new RecipeException("сімейство «" + Path.GetFileName(rfa) + "» не завантажилось (таке вже є в проєкті?)");
                    }
                    FamilySymbol symbol = family.GetFamilySymbolIds().Select(openProject.GetElement).OfType<FamilySymbol>().FirstOrDefault()
                        ?? throw new RecipeException("у сімействі немає жодного типу");
                    // Revit requires a symbol to be active before NewFamilyInstance can place it.
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                    }
                    // The instance goes on the lowest level, so the duct runs in the project's own
                    // levels whatever their names.
                    Level level = new FilteredElementCollector(openProject).OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => l.Elevation).FirstOrDefault()
                        ?? throw new RecipeException("у проєкті немає рівня");
                    FamilyInstance instance = openProject.Create.NewFamilyInstance(XYZ.Zero, symbol, level, StructuralType.NonStructural);
                    // The model is regenerated so that the instance's connectors have their placed
                    // positions before they are read.
                    openProject.Regenerate();
                    log.Step("перевірочний проєкт: поставлено «" + symbol.Name + "» на рівні «" + level.Name + "»");

                    // The null-conditional chain gives null when the instance has no MEPModel or
                    // no connector manager. The return that follows still passes through finally,
                    // so the loaded family is rolled back as well.
                    Connector terminal = instance.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().FirstOrDefault();
                    if (terminal == null || recipe.Connectors.Count == 0)
                    {
                        smoke.Status = "skipped";
                        smoke.Reason = "у сімействі немає конектора — повітропровід нема до чого підключати";
                        return smoke;
                    }

                    // The duct takes the system, shape and size of the recipe's first connector
                    // and runs outward along the connector's direction.
                    ConnectorSpec spec = recipe.Connectors[0];
                    // Enum.Parse is case-sensitive and throws for a name that is not a member. The
                    // catch then reports it as "ArgumentException: …".
                    MEPSystemClassification classification = (MEPSystemClassification)Enum.Parse(typeof(MEPSystemClassification), spec.System);
                    MechanicalSystemType system = new FilteredElementCollector(openProject).OfClass(typeof(MechanicalSystemType))
                        .Cast<MechanicalSystemType>().FirstOrDefault(s => s.SystemClassification == classification)
                        ?? throw new RecipeException("у проєкті немає системи " + spec.System);
                    // The duct type follows the placed connector's shape rather than the recipe's.
                    DuctType ductType = new FilteredElementCollector(openProject).OfClass(typeof(DuctType))
                        .Cast<DuctType>().FirstOrDefault(d => d.Shape == terminal.Shape)
                        ?? throw new RecipeException("у проєкті немає типу повітроводу форми " + terminal.Shape);
                    XYZ start = terminal.Origin;
                    // BasisZ is the connector's direction. For example, a connector at the origin
                    // facing +X gives a duct ending 1000 mm along X.
                    XYZ end = start + terminal.CoordinateSystem.BasisZ * Units.Mm(DuctLengthMm);
                    Duct duct = Duct.Create(openProject, system.Id, ductType.Id, level.Id, start, end);
                    // Any shape other than Round, Oval included, is sized by width and height.
                    if (terminal.Shape == ConnectorProfileType.Round)
                    {
                        duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM).Set(Units.Mm(spec.DiameterMm));
                    }
                    else
                    {
                        duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(Units.Mm(spec.WidthMm));
                        duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(Units.Mm(spec.HeightMm));
                    }
                    // The duct end nearest to start is the one lying on the terminal, so that end
                    // is the one joined.
                    Connector ductEnd = duct.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Origin.DistanceTo(start)).First();
                    ductEnd.ConnectTo(terminal);
                    // The model is regenerated again so that IsConnected and the bounding box
                    // reflect the join.
                    openProject.Regenerate();

                    // Measured before the export, so a failed export still leaves them in the
                    // report.
                    smoke.IsConnected = terminal.IsConnected;
                    // The box is taken from the model, with no view. Min's values come first, then
                    // Max's.
                    BoundingBoxXYZ box = duct.get_BoundingBox(null);
                    smoke.DuctBboxMm = Units.ToMm(box.Min).Concat(Units.ToMm(box.Max)).ToArray();
                    if (terminal.Shape == ConnectorProfileType.Round)
                    {
                        smoke.DuctDiameterMm = RecipeNumbers.Round(Units.ToMm(duct.Diameter));
                    }
                    else
                    {
                        smoke.DuctWidthMm = RecipeNumbers.Round(Units.ToMm(duct.Width));
                        smoke.DuctHeightMm = RecipeNumbers.Round(Units.ToMm(duct.Height));
                    }
                    log.Step("перевірочний проєкт: повітропровід " + (smoke.IsConnected == true ? "підключено" : "НЕ підключився"));

                    string ifc = Path.Combine(folder, RecipeExecutor.SmokeIfcName + ".ifc");
                    // This is true only when Export reports success and the file is also found at
                    // the path built above.
                    smoke.IfcWritten = openProject.Export(folder, RecipeExecutor.SmokeIfcName, new IFCExportOptions()) && File.Exists(ifc);
                    log.Step("перевірочний проєкт: IFC " + (smoke.IfcWritten == true ? ifc : "не записано"));
                    smoke.Status = "ok";
                }
                catch (Exception ex)
                {
                    smoke.Status = "failed";
                    // For example, a non-recipe error reads "InvalidOperationException:
                    // <message>".
                    smoke.Reason = ex is RecipeException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                }
                finally
                {
                    // Nothing of the check stays in the user's project.
                    if (t.GetStatus() == TransactionStatus.Started)
                    {
                        // RollBack runs only while the transaction is still Started. Disposal by
                        // using follows.
                        t.RollBack();
                    }
                }
            }
            return smoke;
        }
    }
}
