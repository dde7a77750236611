/*
 * Turns a parsed recipe into a Revit family file. Run reads and hashes the recipe, validates it,
 * resolves the output folder and file names, and clears outputs from a previous run. It then opens
 * a family document from the first suitable template, builds and saves it, runs the smoke project
 * and writes a JSON report. Build works inside the family document through a fixed series of
 * transactions: category, materials, parameters, types, formulas and bodies in one; connectors in
 * a second; one per queued connector rotation; plan symbols last. The Built object carries bodies,
 * family parameters and connectors between these steps. Recipe problems surface as RecipeException
 * messages, while softer problems go into the shared warnings list that ends up in the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>Створення .rfa з рецепта: сімейство, параметри, матеріали, типи, тіла, конектори.</summary>
    public static class RecipeExecutor
    {
        /// <summary>
        /// Upper bound on how many .rft files from the template folder are opened before the user
        /// is asked to pick one. Each attempt opens a family document and closes it again.
        /// </summary>
        public const int MaxTemplateTries = 60;
        /// <summary>
        /// Name of the JSON report written next to the .rfa. A copy left by a previous run is
        /// deleted before each run.
        /// </summary>
        public const string ReportFileName = "report.json";
        /// <summary>
        /// Base name of the smoke project's IFC file. Here it is used only to delete the previous
        /// run's .ifc from the output folder.
        /// </summary>
        public const string SmokeIfcName = "smoke";
        /// <summary>
        /// Tolerance passed to XYZ.IsAlmostEqualTo when matching a body face normal against the
        /// connector's requested normal.
        /// </summary>
        private const double FaceNormalTol = 1e-6;

        /// <summary>Перевіряє рецепт і збирає з нього .rfa, потім проганяє димовий проєкт і пише звіт.</summary>
        public static ExecResult Run(Application app, Document openProject, string recipePath, string chosenFolder, Func<string> pickTemplate, ExecLog log)
        {
            // Result and report are created before the try block, so every failure below still
            // returns them. The error text is filled in after the catch blocks.
            ExecResult result = new ExecResult();
            RfaReport report = new RfaReport
            {
                RevitVersion = app.VersionNumber,
                RevitBuild = app.VersionBuild,
                AddinBuild = AddinBuildOf(typeof(RecipeExecutor).Assembly),
                BboxMethod = ReportWriter.BboxMethod,
            };
            FamilyRecipe recipe = null;

            try
            {
                log.Step("рецепт: " + recipePath);
                byte[] raw = RecipeFile.ReadBytes(recipePath);
                // The hash is taken over the raw bytes before parsing. This way the report
                // identifies the exact file that was read, even if parsing or validation then
                // fails.
                report.RecipeSha256 = RecipeFile.Sha256Hex(raw);
                recipe = RecipeFile.Parse(raw);
                Validate(recipe);
                log.Step("рецепт пройшов правила: " + recipe.FamilyName + ", SHA-256 " + report.RecipeSha256);

                // VersionNumber must be a plain integer such as "2024", or the run stops. The
                // major number decides whether the recipe's declared format fits this Revit and
                // which format string the report records.
                int major = ParseMajor(app.VersionNumber);
                string formatProblem = RecipeRules.FormatProblem(recipe.Format, major);
                if (formatProblem != null)
                {
                    throw new RecipeException(formatProblem);
                }
                report.Format = RecipeRules.FormatFor(major) ?? "";

                string refusal;
                // OutputPath returns null plus a reason when a folder or name is refused. The same
                // check is applied to the family folder here and then to the .rfa and report names
                // inside it.
                string folder = RecipeRules.OutputPath(chosenFolder, recipe.FamilyName, out refusal);
                if (folder == null)
                {
                    throw new RecipeException(refusal ?? "тека не годиться");
                }
                Directory.CreateDirectory(folder);
                result.Folder = folder;
                string rfa = RecipeRules.OutputPath(folder, recipe.FamilyName + ".rfa", out refusal);
                if (rfa == null)
                {
                    throw new RecipeException(refusal ?? "ім’я файла не годиться");
                }
                // If the report name is refused, reportPath stays null and no error is raised. The
                // run continues, but the final report is only returned in result.Report and is
                // never written to disk.
                string reportPath = RecipeRules.OutputPath(folder, ReportFileName, out refusal);
                result.ReportPath = reportPath;

                // Файл, відкритий у Revit, не перезаписується: спершу закрити його в Revit.
                foreach (Document open in app.Documents)
                {
                    // The path comparison ignores case. The check runs before any stale file is
                    // deleted, so nothing is removed when the run stops here.
                    if (string.Equals(open.PathName, rfa, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new RecipeException("сімейство «" + Path.GetFileName(rfa) + "» відкрите в Revit — закрийте його й зберіть знову");
                    }
                }
                // Прибрати файли попереднього прогону.
                foreach (string stale in new[] { rfa, reportPath, Path.Combine(folder, SmokeIfcName + ".ifc") })
                {
                    // Deleting the old .rfa, report and smoke IFC first means a run that fails
                    // later leaves no outputs from an earlier run beside its new report. A null
                    // report path is skipped. A locked file becomes a RecipeException instead of
                    // an IO error.
                    if (stale != null && File.Exists(stale))
                    {
                        try
                        {
                            File.Delete(stale);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            throw new RecipeException("файл «" + Path.GetFileName(stale) + "» попереднього прогону зайнятий іншою програмою — закрийте її й зберіть знову");
                        }
                        log.Step("прибрано файл попереднього прогону: " + Path.GetFileName(stale));
                    }
                }

                BuiltInCategory category;
                // Category must be a BuiltInCategory member name, and the parse is case-sensitive.
                if (!Enum.TryParse(recipe.Category, out category))
                {
                    throw new RecipeException("категорії «" + recipe.Category + "» немає в цій версії Revit");
                }

                // The family document is opened only after all path and category checks have
                // passed. The finally block closes it without saving whether or not Build and
                // SaveAs succeed, so the .rfa on disk comes only from SaveAs.
                Document document = OpenFamilyDocument(app, category, pickTemplate, log);
                try
                {
                    Built b = Build(app, document, recipe, category, report.Warnings, log);
                    document.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
                    log.Step("збережено: " + rfa);
                    // Fill runs while the document is still open and gets the Built collections
                    // for the report. The .rfa hash is taken only after the document is closed.
                    ReportWriter.Fill(report, app, document, recipe, b, log);
                }
                finally
                {
                    document.Close(false);
                }

                result.RfaPath = rfa;
                report.RfaSha256 = RecipeFile.Sha256OfFile(rfa);
                // The smoke project works from the saved .rfa in the same folder and adds its own
                // entries to the shared warnings list.
                report.Smoke = SmokeProject.Run(app, openProject, recipe, rfa, folder, report.Warnings, log);
                // Reason is read through .Length, so SmokeProject.Run must return a non-null
                // Reason.
                log.Step("димовий проєкт: " + report.Smoke.Status + (report.Smoke.Reason.Length > 0 ? " — " + report.Smoke.Reason : ""));
            }
            catch (RecipeException ex)
            {
                // Recipe errors keep their message exactly as written. Other exceptions, below,
                // get the exception type name as a prefix, e.g. "ArgumentException: ..." for an
                // unknown duct system name in Connector.
                result.Error = ex.Message;
                log.Step("ВІДМОВА: " + ex.Message);
            }
            catch (Exception ex)
            {
                result.Error = ex.GetType().Name + ": " + ex.Message;
                log.Step("ПОМИЛКА: " + result.Error);
            }

            // The report is assembled after both catch blocks. It therefore always carries the
            // final error and the full log, including the steps logged before a failure.
            report.Error = result.Error;
            report.Log = log.RfaReportLog;
            result.Report = report;
            // Writing is skipped when the run failed before the report path was resolved. A write
            // failure is appended to any earlier error with "; ", so neither message is lost.
            if (result.ReportPath != null)
            {
                try
                {
                    RecipeFile.WriteReport(report, result.ReportPath);
                }
                catch (Exception ex)
                {
                    result.Error = (result.Error == null ? "" : result.Error + "; ") + "звіт не записався: " + ex.Message;
                }
            }
            return result;
        }

        internal static string AddinBuildOf(Assembly assembly)
        {
            // A missing informational version attribute yields an empty string, which then fails
            // the pattern below.
            string version = ((AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute)))?.InformationalVersion ?? "";
            // Only a value of exactly twelve lowercase hexadecimal characters is kept. Anything
            // else, such as "1.4.0" or an uppercase value, gives null in the report.
            return Regex.IsMatch(version, "^[0-9a-f]{12}$") ? version : null;
        }

        /// <summary>Перевіряє, чи рецепт можна виконати, інакше кидає RecipeException з переліком проблем.</summary>
        public static void Validate(FamilyRecipe recipe)
        {
            List<string> problems;
            // RecipeRules.All may dereference empty fields of a malformed recipe. That
            // NullReferenceException is turned into a single recipe error instead of reaching
            // Run's generic catch.
            try
            {
                problems = RecipeRules.All(recipe);
            }
            catch (NullReferenceException)
            {
                throw new RecipeException("рецепт пошкоджений: обов’язкове поле порожнє (null)");
            }
            // All problems found are reported together, joined with "; ", rather than stopping at
            // the first one.
            if (problems.Count > 0)
            {
                throw new RecipeException("рецепт не пройшов перевірку: " + string.Join("; ", problems));
            }
        }

        private static int ParseMajor(string versionNumber)
        {
            int major;
            // Parsing uses the invariant culture and integer style only, so "2024" gives 2024 and
            // "2024.1" stops the run.
            if (!int.TryParse(versionNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out major))
            {
                throw new RecipeException("не вдалося прочитати версію Revit «" + versionNumber + "»");
            }
            return major;
        }

        // ------------------------------------------------------------------ шаблон

        /// <summary>Відкриває документ сімейства з шаблону категорії. Шаблони беремо по черзі (MaxTemplateTries спроб).</summary>
        private static Document OpenFamilyDocument(Application app, BuiltInCategory bic, Func<string> pickTemplate, ExecLog log)
        {
            // The category is turned into an ElementId once, so each template can be checked with
            // IsAppropriateCategoryId.
            ElementId categoryId = new ElementId(bic);
            // FamilyTemplatePath may be null or point to a missing folder. Both lead to an empty
            // candidate list and straight to the user's pick.
            string templateDir = app.FamilyTemplatePath ?? "";
            log.Step("тека шаблонів: «" + templateDir + "»");
            // Candidates are ordered by TemplateRank, then by shorter file name, then by ordinal
            // full path, so the order stays the same between runs. Within one rank, a shorter file
            // name is tried before a longer variant.
            List<string> candidates = Directory.Exists(templateDir)
                ? Directory.EnumerateFiles(templateDir, "*.rft", SearchOption.AllDirectories)
                    .OrderBy(TemplateRank).ThenBy(p => Path.GetFileName(p).Length).ThenBy(p => p, StringComparer.Ordinal).ToList()
                : new List<string>();
            log.Step("шаблонів .rft: " + candidates.Count);

            // Only the first MaxTemplateTries candidates are opened. The first one that passes
            // TryTemplate is returned and stays open for the caller, who closes it.
            foreach (string candidate in candidates.Take(MaxTemplateTries))
            {
                Document tried = TryTemplate(app, candidate, categoryId, log);
                if (tried != null)
                {
                    return tried;
                }
            }

            // Жоден шаблон з теки не підійшов — шаблон обирає користувач.
            string picked = pickTemplate != null ? pickTemplate() : null;
            // pickTemplate may be null. A null or empty answer counts as no pick and ends with the
            // template-not-found error below.
            if (!string.IsNullOrEmpty(picked))
            {
                Document tried = TryTemplate(app, picked, categoryId, log);
                if (tried != null)
                {
                    return tried;
                }
                throw new RecipeException("обраний шаблон «" + picked + "» не годиться: потрібне 3D-сімейство без господаря з категорією повітророзподільників");
            }
            throw new RecipeException("у теці шаблонів не знайдено 3D-шаблону без господаря для повітророзподільників; оберіть .rft вручну («Метрическая типовая модель» / Metric Generic Model)");
        }

        /// <summary>Відкрити шаблон і перевірити, що він дає 3D-сімейство без господаря з потрібною категорією.</summary>
        private static Document TryTemplate(Application app, string path, ElementId category, ExecLog log)
        {
            Document document = null;
            try
            {
                // NewFamilyDocument may throw for a file it cannot open as a template. The catch
                // below logs this and the caller moves on to the next candidate.
                document = app.NewFamilyDocument(path);
                Family owner = document.OwnerFamily;
                // A template is accepted only when its family has the one-level-based placement
                // type and the target category is allowed for it.
                if (owner.FamilyPlacementType == FamilyPlacementType.OneLevelBased
                    && owner.IsAppropriateCategoryId(category))
                {
                    log.Step("шаблон: " + path);
                    return document;
                }
                log.Step("шаблон не годиться (" + owner.FamilyPlacementType + "): " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                log.Step("шаблон не відкрився: " + Path.GetFileName(path) + " — " + ex.Message);
            }
            // A rejected document is closed without saving, so trying many templates does not
            // leave them open in the session.
            if (document != null)
            {
                document.Close(false);
            }
            return null;
        }

        /// <summary>0 — «Воздухораспределитель», 1 — «Метрическая типовая модель» / Generic Model, 2 — інші, 3 — на основі чи адаптивні.</summary>
        private static int TemplateRank(string path)
        {
            // Matching uses the lowercased file name without extension, in English and Russian
            // wording. An air terminal name always ranks 0. Otherwise a based or adaptive name
            // ranks 3 even if it also says generic model, which puts it below unrelated templates
            // at rank 2.
            string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            if (name.Contains("air terminal") || name.Contains("воздухораспредел"))
            {
                return 0;
            }
            bool based = name.Contains("based") || name.Contains("основ") || name.Contains("adaptive") || name.Contains("адаптив");
            if (!based && (name.Contains("generic model") || name.Contains("типовая модель") || name.Contains("типов")))
            {
                return 1;
            }
            return based ? 3 : 2;
        }

        // -------------------------------------------------------------------- збірка

        public sealed class Built
        {
            /// <summary>
            /// Bodies are keyed by recipe body name, so connectors can find their host. A later
            /// body with the same name replaces the earlier entry.
            /// </summary>
            public Dictionary<string, GenericForm> Forms { get; } = new Dictionary<string, GenericForm>(StringComparer.Ordinal);
            /// <summary>
            /// Family parameters are keyed by the recipe parameter name. Built-in parameters the
            /// family does not have are absent from this map.
            /// </summary>
            public Dictionary<string, FamilyParameter> Params { get; } = new Dictionary<string, FamilyParameter>(StringComparer.Ordinal);
            /// <summary>
            /// Connectors are kept in recipe order, so index i matches r.Connectors[i] and the
            /// indices stored in Rotations.
            /// </summary>
            public List<ConnectorElement> Connectors { get; } = new List<ConnectorElement>();
            /// <summary>Індекси конекторів, які треба повернути на 90° окремою транзакцією.</summary>
            public List<int> Rotations { get; } = new List<int>();
        }

        /// <summary>
        /// Returns the Built collections to Run, which hands them to ReportWriter.Fill after
        /// saving. A RecipeException inside a using block ends that transaction without Commit.
        /// </summary>
        private static Built Build(Application app, Document doc, FamilyRecipe r, BuiltInCategory bic, List<string> warnings, ExecLog log)
        {
            Built built = new Built();
            FamilyManager fm = doc.FamilyManager;

            // 1. Категорія й параметри сімейства; кроки 2–6 — у тій самій транзакції.
            FailureCollector header = new FailureCollector(warnings, "сімейство");
            // Steps 1 to 6 share one transaction, so a RecipeException in any of them keeps none
            // of their changes. Commit is reached only after every body has been built.
            using (Transaction t = FailureCollector.Start(doc, "SyleBex: сімейство", header))
            {
                Family f = doc.OwnerFamily;
                f.FamilyCategory = Category.GetCategory(doc, bic);
                // The flags go through SetInt, which only logs when the template lacks a flag or
                // has it read-only. The family is set to always vertical and not work-plane based.
                SetInt(f.get_Parameter(BuiltInParameter.FAMILY_SHARED), r.FamilyShared ? 1 : 0, "FAMILY_SHARED", log);
                SetInt(f.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL), 1, "FAMILY_ALWAYS_VERTICAL", log);
                SetInt(f.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED), 0, "FAMILY_WORK_PLANE_BASED", log);
                log.Step("категорія " + bic + ", FAMILY_SHARED = " + r.FamilyShared);

                // 2. Матеріали: назва й колір.
                Dictionary<string, ElementId> materialIds = Materials(doc, r, log);

                // 3. Параметри: вбудовані — FM.get_Parameter(BuiltInParameter), спільні — з тимчасового .txt.
                Parameters(app, doc, r, built, log);

                // 4. Типи.
                Types(doc, r, built, materialIds, warnings, log);

                // 5. Формули параметрів.
                Formulas(fm, r, built, log);

                // 6. Тіла.
                foreach (RecipeBody body in r.Bodies)
                {
                    GenericForm form = Body(doc, body);
                    form.SetVisibility(new FamilyElementVisibility(FamilyElementVisibilityType.Model)
                    {
                        IsShownInCoarse = body.Lod.Coarse,
                        IsShownInMedium = body.Lod.Medium,
                        IsShownInFine = body.Lod.Fine,
                    });
                    // An empty MaterialParam means no association, while VisibleParam uses null
                    // for absence. A name missing from built.Params, or a form without the element
                    // parameter, is skipped without a warning.
                    if (body.MaterialParam.Length > 0)
                    {
                        Parameter element = form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                        FamilyParameter family;
                        if (element != null && built.Params.TryGetValue(body.MaterialParam, out family))
                        {
                            Associate(fm, element, family, "матеріал тіла «" + body.Name + "»", warnings, log);
                        }
                    }
                    if (body.VisibleParam != null)
                    {
                        FamilyParameter family;
                        if (built.Params.TryGetValue(body.VisibleParam, out family))
                        {
                            Parameter element = form.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                            if (element != null)
                            {
                                Associate(fm, element, family, "видимість тіла «" + body.Name + "»", warnings, log);
                            }
                        }
                    }
                    // The body is recorded under its name even when an association was skipped, so
                    // connectors can still be hosted on it.
                    built.Forms[body.Name] = form;
                    log.Step("тіло «" + body.Name + "» (" + body.Kind + ")");
                }
                header.Commit(t);
            }

            // 7. Конектори (транзакція).
            FailureCollector conn = new FailureCollector(warnings, "конектори");
            // Connectors get their own transaction, started only after the bodies' transaction has
            // been committed. They read faces and references from the bodies' geometry.
            using (Transaction t = FailureCollector.Start(doc, "SyleBex: конектори", conn))
            {
                for (int i = 0; i < r.Connectors.Count; i++)
                {
                    built.Connectors.Add(Connector(doc, r, r.Connectors[i], built, i, warnings, log));
                }
                conn.Commit(t);
            }
            // Повороти — окремими транзакціями.
            foreach (int i in built.Rotations)
            {
                RotateConnector(doc, built.Connectors[i], r.Connectors[i], i, warnings, log);
            }

            // 8. Символи плану, якщо вони є в рецепті.
            if (r.PlanSymbols.Count > 0)
            {
                FailureCollector plan = new FailureCollector(warnings, "символи плану");
                using (Transaction t = FailureCollector.Start(doc, "SyleBex: символи плану", plan))
                {
                    foreach (PlanSymbol symbol in r.PlanSymbols)
                    {
                        PlanSymbol(doc, symbol, log);
                    }
                    plan.Commit(t);
                }
            }

            return built;
        }

        // ------------------------------------------------------------- матеріали й параметри

        private static void SetInt(Parameter p, int value, string name, ExecLog log)
        {
            if (p == null || p.IsReadOnly)
            {
                log.Step(name + ": у цьому шаблоні параметра немає або він лише для читання");
                return;
            }
            p.Set(value);
        }

        private static Dictionary<string, ElementId> Materials(Document doc, FamilyRecipe r, ExecLog log)
        {
            // Existing materials are grouped by name, keeping the first Id of each group, so
            // duplicate names in the template do not make ToDictionary throw.
            Dictionary<string, ElementId> existing = new FilteredElementCollector(doc).OfClass(typeof(Material))
                .Cast<Material>().GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);
            Dictionary<string, ElementId> result = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            foreach (MaterialSpec spec in r.Materials)
            {
                ElementId id;
                // A material already in the template is reused rather than created again. Its
                // colour is still overwritten with the recipe's RGB.
                if (!existing.TryGetValue(spec.Name, out id))
                {
                    id = Material.Create(doc, spec.Name);
                }
                Material material = (Material)doc.GetElement(id);
                material.Color = new Color((byte)spec.Rgb[0], (byte)spec.Rgb[1], (byte)spec.Rgb[2]);
                // Results are keyed by recipe name. A repeated name in the recipe sets the colour
                // again and keeps a single id.
                result[spec.Name] = id;
                log.Step("матеріал «" + spec.Name + "» RGB " + string.Join(",", spec.Rgb));
            }
            return result;
        }

        private static void Parameters(Application app, Document doc, FamilyRecipe r, Built built, ExecLog log)
        {
            FamilyManager fm = doc.FamilyManager;
            // A shared-parameter file is written only when the recipe has shared parameters.
            // Otherwise group stays null and the application setting is left alone.
            byte[] sharedFileText = SharedParamText.FromRecipe(r).Count > 0 ? SharedParamText.Write(SharedParamText.FromRecipe(r)) : null;
            DefinitionGroup group = null;
            string saved = null;
            string temp = null;
            try
            {
                if (sharedFileText != null)
                {
                    // The shared-parameter path is an application-wide setting, so the previous
                    // value is kept here and restored in finally. The temporary file gets a unique
                    // name in the temp folder.
                    saved = app.SharedParametersFilename;
                    temp = Path.Combine(Path.GetTempPath(), "SyleBex-" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllBytes(temp, sharedFileText);
                    app.SharedParametersFilename = temp;
                    // Both the file and the named group must resolve, or the run stops before any
                    // parameter is added.
                    DefinitionFile file = app.OpenSharedParameterFile() ?? throw new RecipeException("Revit не відкрив файл спільних параметрів рецепта");
                    group = file.Groups[SharedParamText.GroupName] ?? throw new RecipeException("у файлі спільних параметрів немає групи «SyleBex»");
                }

                foreach (ParamSpec spec in r.Parameters)
                {
                    FamilyParameter fp;
                    // Each spec comes from one of three sources: a built-in parameter by enum
                    // name, a shared parameter checked by GUID, or a plain family parameter by
                    // name.
                    if (spec.BuiltIn != null)
                    {
                        BuiltInParameter bip;
                        if (!Enum.TryParse(spec.BuiltIn, out bip))
                        {
                            throw new RecipeException("вбудованого параметра «" + spec.BuiltIn + "» немає");
                        }
                        // A built-in parameter that this family does not expose is logged and
                        // skipped rather than treated as an error. It then has no entry in
                        // built.Params.
                        fp = fm.get_Parameter(bip);
                        if (fp == null)
                        {
                            log.Step("вбудованого «" + spec.BuiltIn + "» у сімействі немає — «" + spec.Name + "» пропущено");
                            continue;
                        }
                    }
                    else if (spec.SharedGuid != null)
                    {
                        ExternalDefinition definition = group.Definitions[spec.Name] as ExternalDefinition
                            ?? throw new RecipeException("спільного «" + spec.Name + "» немає у файлі спільних параметрів");
                        // GUIDs are compared in the hyphenated "D" form with case ignored, so a
                        // recipe GUID written in uppercase still matches.
                        if (!string.Equals(definition.GUID.ToString("D"), spec.SharedGuid, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new RecipeException("спільний «" + spec.Name + "» має GUID " + definition.GUID + ", а рецепт — " + spec.SharedGuid);
                        }
                        // An existing parameter with the same GUID is reused instead of being
                        // added twice. Plain parameters are reused the same way by name.
                        fp = fm.get_Parameter(definition.GUID) ?? fm.AddParameter(definition, Group(spec.Group), spec.IsInstance);
                    }
                    else
                    {
                        fp = fm.get_Parameter(spec.Name) ?? fm.AddParameter(spec.Name, Group(spec.Group), Spec(spec.Spec), spec.IsInstance);
                    }
                    // A later spec with the same Name replaces the earlier entry.
                    built.Params[spec.Name] = fp;
                }
                // The two counts differ when built-in parameters were skipped or recipe names
                // repeat.
                log.Step("параметрів: " + built.Params.Count + " з " + r.Parameters.Count);
            }
            finally
            {
                // Restore and cleanup failures are only logged, so they cannot replace an
                // exception that is leaving the try block.
                if (saved != null)
                {
                    try
                    {
                        app.SharedParametersFilename = saved;
                    }
                    catch (Exception ex)
                    {
                        log.Step("шлях спільних параметрів не повернено («" + saved + "»): " + ex.Message);
                    }
                }
                if (temp != null)
                {
                    try
                    {
                        File.Delete(temp);
                    }
                    catch (Exception ex)
                    {
                        log.Step("тимчасовий файл спільних параметрів не видалено: " + ex.Message);
                    }
                }
            }
        }

        private static void Formulas(FamilyManager fm, FamilyRecipe r, Built built, ExecLog log)
        {
            foreach (ParamSpec spec in r.Parameters)
            {
                if (spec.Formula == null)
                {
                    continue;
                }
                FamilyParameter fp;
                // Every parameter with a formula must have been created or found. A built-in
                // skipped by Parameters fails the run here.
                if (!built.Params.TryGetValue(spec.Name, out fp))
                {
                    throw new RecipeException("параметра «" + spec.Name + "» з формулою в сімействі немає");
                }
                try
                {
                    // Revit's exception is wrapped so the report names the formula, the parameter
                    // and the original exception type.
                    fm.SetFormula(fp, spec.Formula);
                }
                catch (Exception ex)
                {
                    throw new RecipeException("Revit не прийняв формулу «" + spec.Formula + "» параметра «" + spec.Name + "»: " + ex.GetType().Name + ": " + ex.Message);
                }
                log.Step("формула «" + spec.Name + "» = " + spec.Formula);
            }
        }

        private static ForgeTypeId Spec(string s)
        {
            // Only these six data types are supported for new family parameters. Any other name
            // stops the run.
            switch (s)
            {
                case "Length": return SpecTypeId.Length;
                case "Angle": return SpecTypeId.Angle;
                case "AirFlow": return SpecTypeId.AirFlow;
                case "Url": return SpecTypeId.String.Url;
                case "Material": return SpecTypeId.Reference.Material;
                case "Text": return SpecTypeId.String.Text;
                default: throw new RecipeException("Spec «" + s + "» невідомий");
            }
        }

        private static ForgeTypeId Group(string g)
        {
            // Maps recipe group names to Revit parameter groups. Unknown names stop the run.
            switch (g)
            {
                case "Geometry": return GroupTypeId.Geometry;
                case "MechanicalAirflow": return GroupTypeId.MechanicalAirflow;
                case "IdentityData": return GroupTypeId.IdentityData;
                case "Ifc": return GroupTypeId.Ifc;
                case "Materials": return GroupTypeId.Materials;
                default: throw new RecipeException("група «" + g + "» невідома");
            }
        }

        // ----------------------------------------------------------------------- типи

        /// <summary>Створює типи рецепта з їхніми значеннями й прибирає типи шаблону.</summary>
        private static void Types(Document doc, FamilyRecipe r, Built built, Dictionary<string, ElementId> mats, List<string> warnings, ExecLog log)
        {
            FamilyManager fm = doc.FamilyManager;
            // The template's own types are captured before recipe types are added, so only they
            // are deleted afterwards.
            List<FamilyType> existing = fm.Types.Cast<FamilyType>().ToList();
            List<FamilyType> made = new List<FamilyType>();

            FamilyParameter ifcExportAs = null;
            BuiltInParameter ifcBip;
            // The built-in parameter is looked up by name at run time, so the code still runs
            // where the enum lacks this member. In that case IfcExportAs is set only as a family
            // parameter.
            if (Enum.TryParse("IFC_EXPORT_ELEMENT_TYPE_AS", out ifcBip))
            {
                ifcExportAs = fm.get_Parameter(ifcBip);
            }
            log.Step("IFC_EXPORT_ELEMENT_TYPE_AS: " + (ifcExportAs != null ? "є" : "немає в цій версії"));

            foreach (TypeRow row in r.Types)
            {
                FamilyType type = fm.NewType(row.Name);
                // FamilyManager.Set writes to the current type, so each new type is made current
                // before its values are written.
                fm.CurrentType = type;
                foreach (TypeValue value in row.Values)
                {
                    FamilyParameter fp;
                    // Empty values, and parameters missing from built.Params such as skipped
                    // built-ins, are ignored for this type.
                    if (value.Value.Length == 0 || !built.Params.TryGetValue(value.Param, out fp))
                    {
                        continue;
                    }
                    SetValue(fm, fp, value.Value, mats);
                    // A value for the recipe parameter IfcExportAs is also copied into the
                    // built-in IFC export parameter when that parameter exists.
                    if (ifcExportAs != null && value.Param == "IfcExportAs")
                    {
                        SetIfcExportAs(fm, ifcExportAs, value.Value, warnings, log);
                    }
                }
                made.Add(type);
                log.Step("тип «" + row.Name + "»: значень " + row.Values.Count);
            }

            foreach (FamilyType type in existing)
            {
                // DeleteCurrentType acts only on the current type, so each template type is made
                // current before it is deleted.
                fm.CurrentType = type;
                fm.DeleteCurrentType();
            }
            if (made.Count > 0)
            {
                // The first recipe type is left current once the template types are gone.
                fm.CurrentType = made[0];
            }
            if (existing.Count > 0)
            {
                log.Step("типів шаблону прибрано: " + existing.Count);
            }
        }

        private static void SetValue(FamilyManager fm, FamilyParameter fp, string value, Dictionary<string, ElementId> mats)
        {
            switch (fp.StorageType)
            {
                case StorageType.Double:
                    double number;
                    // RecipeNumbers.TryParse decides which number formats are accepted. The
                    // conversion then follows the parameter's data type: Length goes through
                    // Units.Mm, Angle through Units.Deg and AirFlow through Units.M3h, while other
                    // double parameters are stored as parsed.
                    if (!RecipeNumbers.TryParse(value, out number))
                    {
                        throw new RecipeException("«" + fp.Definition.Name + "» = «" + value + "» — не число");
                    }
                    ForgeTypeId spec = fp.Definition.GetDataType();
                    if (spec.Equals(SpecTypeId.Length))
                    {
                        number = Units.Mm(number);
                    }
                    else if (spec.Equals(SpecTypeId.Angle))
                    {
                        number = Units.Deg(number);
                    }
                    else if (spec.Equals(SpecTypeId.AirFlow))
                    {
                        number = Units.M3h(number);
                    }
                    fm.Set(fp, number);
                    return;
                case StorageType.Integer:
                    int integer;
                    // Integers are parsed with the invariant culture and integer style, so "1" is
                    // accepted and "1.0" stops the run.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
                    {
                        throw new RecipeException("«" + fp.Definition.Name + "» = «" + value + "» — не ціле");
                    }
                    fm.Set(fp, integer);
                    return;
                case StorageType.ElementId:
                    ElementId id;
                    // ElementId values are resolved only against the recipe's materials, by name.
                    // A material that exists only in the template is not found.
                    if (!mats.TryGetValue(value, out id))
                    {
                        throw new RecipeException("«" + fp.Definition.Name + "»: матеріалу «" + value + "» у рецепті немає");
                    }
                    fm.Set(fp, id);
                    return;
                default:
                    // Strings and any other storage type are passed as text.
                    fm.Set(fp, value);
                    return;
            }
        }

        // ---------------------------------------------------------------------- тіла

        /// <summary>Будує тіло за його видом: видавлювання, обертання або вільна форма.</summary>
        private static GenericForm Body(Document doc, RecipeBody b)
        {
            XYZ o = Units.Point(b.WorkFrame.Origin);
            XYZ normal = Units.Dir(b.WorkFrame.Normal);
            XYZ xd = Units.Dir(b.WorkFrame.XDir);
            // u is XDir with its component along the normal removed, then normalized, and v =
            // normal × u completes a right-handed frame. For example, normal (0,0,1) with XDir
            // (1,0,1) gives u = (1,0,0) and v = (0,1,0).
            XYZ u = (xd - normal.Multiply(normal.DotProduct(xd))).Normalize();
            XYZ v = normal.CrossProduct(u);

            switch (b.Kind)
            {
                case "Extrusion":
                {
                    SketchPlane sketch = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(normal, o));
                    // Start and end are put in order first, so a recipe may give them either way
                    // round.
                    double start = Math.Min(b.Start, b.End);
                    double end = Math.Max(b.Start, b.End);
                    // Якщо нормаль площини ескізу протилежна заданій, межі віддзеркалюються.
                    if (sketch.GetPlane().Normal.DotProduct(normal) < 0)
                    {
                        // Example: 10..50 with a reversed sketch normal becomes -50..-10, which
                        // keeps the solid on the requested side of the plane.
                        double flip = -end;
                        end = -start;
                        start = flip;
                    }
                    // The initial depth is end minus start, e.g. 40 for 10..50. The offsets are
                    // then moved to the actual start and end.
                    Extrusion extrusion = doc.FamilyCreate.NewExtrusion(true, Loops(b.Loops, o, u, v), sketch, Units.Mm(end - start));
                    // Порядок присвоєння меж залежить від того, куди зсувається кінець.
                    if (Units.Mm(end) >= extrusion.EndOffset)
                    {
                        // Moving the end first when it grows, and the start first otherwise, keeps
                        // the start below the end at every step. From 0..40, a target of 10..50
                        // goes 0..50 then 10..50, and a target of -50..-10 goes -50..40 then
                        // -50..-10.
                        extrusion.EndOffset = Units.Mm(end);
                        extrusion.StartOffset = Units.Mm(start);
                    }
                    else
                    {
                        extrusion.StartOffset = Units.Mm(start);
                        extrusion.EndOffset = Units.Mm(end);
                    }
                    return extrusion;
                }
                case "Revolution":
                {
                    SketchPlane plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(normal, o));
                    double[] a = b.Axis;
                    // The axis is given as two points in the body's 2D frame, (a[0], a[1]) and
                    // (a[2], a[3]). Its bound line is at least 1.0 internal unit long, even when
                    // the two points are closer together.
                    XYZ p1 = At(o, u, v, a[0], a[1]);
                    XYZ direction = (At(o, u, v, a[2], a[3]) - p1).Normalize();
                    Line axis = Line.CreateBound(p1, p1 + direction * Math.Max(1.0, (At(o, u, v, a[2], a[3]) - p1).GetLength()));
                    // The start and end angles pass through Units.Deg before reaching
                    // NewRevolution.
                    return doc.FamilyCreate.NewRevolution(true, Loops(b.Loops, o, u, v), plane, axis, Units.Deg(b.StartAngle), Units.Deg(b.EndAngle));
                }
                case "FreeForm":
                    return FreeForm(doc, b);
                default:
                    throw new RecipeException("вид тіла «" + b.Kind + "» невідомий");
            }
        }

        private static XYZ At(XYZ o, XYZ u, XYZ v, double uMm, double vMm)
        {
            // Maps 2D recipe coordinates onto the work plane as o + u·Mm(uMm) + v·Mm(vMm). The
            // same helper places plan symbols, using the X and Y axes.
            return o + u * Units.Mm(uMm) + v * Units.Mm(vMm);
        }

        private static CurveArrArray Loops(List<RecipeLoop> loops, XYZ o, XYZ u, XYZ v)
        {
            CurveArrArray result = new CurveArrArray();
            foreach (RecipeLoop loop in loops)
            {
                // Each recipe loop becomes one CurveArray, and all loops of a body go into one
                // CurveArrArray passed as a single profile.
                CurveArray curves = new CurveArray();
                foreach (RecipeSeg seg in loop.Segs)
                {
                    XYZ from = At(o, u, v, seg.From[0], seg.From[1]);
                    XYZ to = At(o, u, v, seg.To[0], seg.To[1]);
                    // An Arc runs from From to To, passing through Through. Any other segment kind
                    // becomes a straight line.
                    if (seg.Kind == "Arc")
                    {
                        XYZ through = At(o, u, v, seg.Through[0], seg.Through[1]);
                        curves.Append(Arc.Create(from, to, through));
                    }
                    else
                    {
                        curves.Append(Line.CreateBound(from, to));
                    }
                }
                result.Append(curves);
            }
            return result;
        }

        private static GenericForm FreeForm(Document doc, RecipeBody b)
        {
            TessellatedShapeBuilder builder = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.AnyGeometry,
                Fallback = TessellatedShapeBuilderFallback.Mesh,
            };
            // Each ClosedFaces entry holds nine numbers, the three corners of one triangle. All
            // triangles are added to one face set opened as a solid.
            builder.OpenConnectedFaceSet(true);
            foreach (double[] face in b.ClosedFaces)
            {
                List<XYZ> points = new List<XYZ>
                {
                    Units.Point(new[] { face[0], face[1], face[2] }),
                    Units.Point(new[] { face[3], face[4], face[5] }),
                    Units.Point(new[] { face[6], face[7], face[8] }),
                };
                builder.AddFace(new TessellatedFace(points, ElementId.InvalidElementId));
            }
            builder.CloseConnectedFaceSet();
            builder.Build();
            TessellatedShapeBuilderResult result = builder.GetBuildResult();
            // The Mesh fallback lets the builder finish, but only a Solid outcome is accepted. A
            // mesh or other outcome stops the run, with the outcome named in the message.
            Solid solid = result.Outcome == TessellatedShapeBuilderOutcome.Solid
                ? result.GetGeometricalObjects().OfType<Solid>().FirstOrDefault()
                : null;
            if (solid == null)
            {
                throw new RecipeException("тіло «" + b.Name + "»: TessellatedShapeBuilder дав " + result.Outcome + ", а не Solid");
            }
            return FreeFormElement.Create(doc, solid);
        }

        // ---------------------------------------------------------------- конектор

        private static ConnectorElement Connector(Document doc, FamilyRecipe r, ConnectorSpec c, Built built, int index, List<string> warnings, ExecLog log)
        {
            // Builds one duct connector on a planar face of its host body, inside the caller's
            // transaction. Rectangular connectors that need a quarter turn are only queued in
            // built.Rotations here.
            GenericForm form;
            if (!built.Forms.TryGetValue(c.HostBody, out form))
            {
                throw new RecipeException("конектор " + (index + 1) + ": тіла «" + c.HostBody + "» немає");
            }
            XYZ normal = Units.Dir(c.FaceNormal);
            // Конектор прикріплюється до плоскої грані тіла господаря.
            ExpectConnector exp = RecipeRules.Expected(r, index);
            // The expected origin from RecipeRules.Expected is used only when it has three
            // coordinates. It chooses between several matching faces.
            XYZ expected = exp != null && exp.OriginMm.Length == 3 ? Units.Point(exp.OriginMm) : null;
            // Кандидати — плоскі грані з потрібною нормаллю.
            IEnumerable<Solid> solids = Solids(form.get_Geometry(new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine }));
            // Candidates are planar faces whose normal matches within FaceNormalTol and that have
            // the Reference the connector needs. When the connector uses an inner loop, faces with
            // a single edge loop are dropped.
            List<PlanarFace> faces = solids
                .SelectMany(s => s.Faces.Cast<Face>())
                .OfType<PlanarFace>()
                .Where(f => f.FaceNormal.IsAlmostEqualTo(normal, FaceNormalTol) && f.Reference != null)
                .Where(f => !c.UseInnerLoop || f.EdgeLoops.Size > 1)
                .ToList();
            log.Step("конектор " + (index + 1) + ": граней-кандидатів " + faces.Count);
            if (faces.Count == 0)
            {
                throw new RecipeException("конектор " + (index + 1) + ": у тіла «" + c.HostBody + "» немає плоскої грані з нормаллю (" + Numbers(c.FaceNormal) + ")" + (c.UseInnerLoop ? " і отвором" : ""));
            }
            // Without an expected origin the first candidate wins. Otherwise the face whose plane
            // lies closest to the expected point is chosen: faces at z = 0 and z = 100 mm with an
            // expected z of 95 give distances 95 and 5, so the second face is used.
            PlanarFace face = expected == null
                ? faces[0]
                : faces.OrderBy(f => Math.Abs((expected - f.Origin).DotProduct(f.FaceNormal))).First();

            // Enum.Parse throws on a name that is not a DuctSystemType member. Run's generic catch
            // then reports it with the exception type name.
            DuctSystemType system = (DuctSystemType)Enum.Parse(typeof(DuctSystemType), c.System);
            // Any profile other than "Round" is built as rectangular.
            ConnectorProfileType profile = c.Profile == "Round" ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular;
            ConnectorElement result;
            if (c.UseInnerLoop)
            {
                // For an inner-loop connector, the first edge of the face's shortest loop anchors
                // it.
                Edge loop = InnerLoopEdge(face);
                if (loop == null)
                {
                    throw new RecipeException("конектор " + (index + 1) + ": у грані немає внутрішньої петлі");
                }
                result = ConnectorElement.CreateDuctConnector(doc, system, profile, face.Reference, loop);
            }
            else
            {
                result = ConnectorElement.CreateDuctConnector(doc, system, profile, face.Reference);
            }

            if (profile == ConnectorProfileType.Round)
            {
                // The diameter parameter is tried first. If it is missing, read-only or refused,
                // half the diameter is written as the radius.
                if (!TrySet(result.get_Parameter(BuiltInParameter.CONNECTOR_DIAMETER), Units.Mm(c.DiameterMm), "CONNECTOR_DIAMETER", log))
                {
                    TrySet(result.get_Parameter(BuiltInParameter.CONNECTOR_RADIUS), Units.Mm(c.DiameterMm / 2), "CONNECTOR_RADIUS", log);
                }
            }
            else
            {
                // For a rectangular connector whose X axis runs across the requested width
                // direction, width and height arrive swapped, and the index is queued for rotation
                // (Rotate).
                var widths = WidthAlongX(result, c, warnings, log);
                TrySet(result.get_Parameter(BuiltInParameter.CONNECTOR_WIDTH), Units.Mm(widths.Width), "CONNECTOR_WIDTH", log);
                TrySet(result.get_Parameter(BuiltInParameter.CONNECTOR_HEIGHT), Units.Mm(widths.Height), "CONNECTOR_HEIGHT", log);
                if (widths.Rotate)
                {
                    built.Rotations.Add(index);
                }
            }

            // Any direction other than "Out" becomes In, and the flow configuration is always set
            // to Preset.
            FlowDirectionType direction = c.FlowDirection == "Out" ? FlowDirectionType.Out : FlowDirectionType.In;
            TrySet(result.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM), (int)direction, "RBS_DUCT_FLOW_DIRECTION_PARAM", log);
            TrySet(result.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_CONFIGURATION_PARAM), (int)FlowConfigurationType.Preset, "RBS_DUCT_FLOW_CONFIGURATION_PARAM", log);

            // Airflow is linked to a family parameter only when FlowParam is non-empty, present in
            // built.Params and the connector has the flow parameter.
            if (c.FlowParam.Length > 0)
            {
                FamilyParameter fp;
                Parameter p = result.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                if (built.Params.TryGetValue(c.FlowParam, out fp) && p != null)
                {
                    Associate(doc.FamilyManager, p, fp, "витрата конектора", warnings, log);
                }
            }
            log.Step("конектор " + (index + 1) + ": " + c.Profile + " " + c.System + " " + c.FlowDirection);
            return result;
        }

        /// <summary>Ширина й висота для осей конектора і чи потрібен поворот на 90°: якщо вісь X поперек ширини, вони міняються місцями.</summary>
        private static (double Width, double Height, bool Rotate) WidthAlongX(ConnectorElement ce, ConnectorSpec c, List<string> warnings, ExecLog log)
        {
            // Without a three-component WidthDir, width and height are used exactly as given.
            if (c.WidthDir == null || c.WidthDir.Length != 3)
            {
                return (c.WidthMm, c.HeightMm, false);
            }
            int relation = Relation(ce, c);
            if (relation == RecipeRules.AxisAlong)
            {
                log.Step("конектор: вісь X уздовж ширини");
                return (c.WidthMm, c.HeightMm, false);
            }
            if (relation == RecipeRules.AxisAcross)
            {
                // A square opening within 1e-9 needs no turn, because swapping width and height
                // would change nothing.
                if (Math.Abs(c.WidthMm - c.HeightMm) < 1e-9)
                {
                    log.Step("конектор: вісь X поперек, але отвір квадратний — не повертаю");
                    return (c.WidthMm, c.HeightMm, false);
                }
                log.Step("конектор: вісь X поперек ширини — ширина й висота місцями, поворот на 90° — окремою транзакцією");
                // Example: width 400 and height 200 with X across gives 200 by 400 now.
                // RotateConnector later writes 400 by 200 once X lies along the width.
                return (c.HeightMm, c.WidthMm, true);
            }
            // An oblique axis only produces a warning, and the sizes stay as given.
            string warning = "конектор: вісь X (" + Numbers(Units.Unit(ce.CoordinateSystem.BasisX)) + ") ні вздовж, ні поперек ширини";
            warnings.Add(warning);
            log.Step(warning);
            return (c.WidthMm, c.HeightMm, false);
        }

        /// <summary>Повертає конектор на 90° навколо його осі Z окремою транзакцією й задає ширину з висотою; якщо не вдалося — попередження.</summary>
        private static void RotateConnector(Document doc, ConnectorElement ce, ConnectorSpec c, int index, List<string> warnings, ExecLog log)
        {
            string label = "поворот конектора " + (index + 1);
            FailureCollector failures = new FailureCollector(warnings, label);
            bool done = false;
            using (Transaction t = FailureCollector.Start(doc, "SyleBex: " + label, failures))
            {
                try
                {
                    Transform cs = ce.CoordinateSystem;
                    // The turn is a quarter turn about the connector's own Z axis through its
                    // origin. Regenerate updates CoordinateSystem before the relation is checked
                    // again.
                    ElementTransformUtils.RotateElement(doc, ce.Id, Line.CreateBound(cs.Origin, cs.Origin + cs.BasisZ), Math.PI / 2);
                    doc.Regenerate();
                    if (Relation(ce, c) == RecipeRules.AxisAlong)
                    {
                        TrySet(ce.get_Parameter(BuiltInParameter.CONNECTOR_WIDTH), Units.Mm(c.WidthMm), "CONNECTOR_WIDTH", log);
                        TrySet(ce.get_Parameter(BuiltInParameter.CONNECTOR_HEIGHT), Units.Mm(c.HeightMm), "CONNECTOR_HEIGHT", log);
                        // The rotation counts as done only if the commit succeeds and the
                        // collector recorded no errors.
                        done = t.Commit() == TransactionStatus.Committed && !failures.HadErrors;
                    }
                    else
                    {
                        log.Step(label + ": після повороту вісь X досі не вздовж ширини — відкочено");
                        // If the turn did not bring X along the width, it is undone, and the
                        // swapped sizes from the connector transaction remain.
                        t.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    log.Step(label + ": не вдався — " + ex.GetType().Name + ": " + ex.Message);
                    // RollBack is called only on a transaction still in the Started state.
                    if (t.GetStatus() == TransactionStatus.Started)
                    {
                        t.RollBack();
                    }
                }
            }
            if (done)
            {
                log.Step(label + ": повернуто на 90°, вісь X уздовж ширини");
            }
            else
            {
                // Every path that does not end in a clean commit lands here as a warning,
                // including a rollback after a failed commit.
                string warning = "конектор " + (index + 1) + ": вісь X поперек ширини, повернути не вдалося — ширина й висота місцями (повітропровід вийде з поверненим перерізом)";
                warnings.Add(warning);
                log.Step(warning);
            }
        }

        /// <summary>Як локальна вісь X конектора лежить відносно заданого напрямку ширини: RecipeRules.AxisAlong — уздовж, AxisAcross — поперек, AxisOblique — ні те, ні те.</summary>
        private static int Relation(ConnectorElement ce, ConnectorSpec c)
        {
            Transform cs = ce.CoordinateSystem;
            // The connector's X and Z axes are passed as plain arrays, together with the recipe's
            // width direction, to RecipeRules.ConnectorAxis.
            return RecipeRules.ConnectorAxis(Raw(cs.BasisX), Raw(cs.BasisZ), c.WidthDir);
        }

        private static double[] Raw(XYZ v)
        {
            return new[] { v.X, v.Y, v.Z };
        }

        internal static string Numbers(double[] v)
        {
            // Values are formatted with up to four decimals in the invariant culture, so {0,
            // 0.70710678, 1} gives "0, 0.7071, 1".
            return string.Join(", ", v.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture)));
        }

        private static void Associate(FamilyManager fm, Parameter element, FamilyParameter family, string what, List<string> warnings, ExecLog log)
        {
            // When Revit refuses the association, it becomes a warning and the build continues
            // without it.
            if (!fm.CanElementParameterBeAssociated(element))
            {
                string warning = what + ": Revit не дозволяє прив’язати параметр елемента до «" + family.Definition.Name + "»";
                warnings.Add(warning);
                log.Step(warning);
                return;
            }
            fm.AssociateElementParameterToFamilyParameter(element, family);
        }

        private static void SetIfcExportAs(FamilyManager fm, FamilyParameter p, string value, List<string> warnings, ExecLog log)
        {
            // Only a writable string parameter is changed. Anything else gets a log line, not a
            // warning.
            if (p.IsReadOnly || p.StorageType != StorageType.String)
            {
                log.Step("IFC_EXPORT_ELEMENT_TYPE_AS: " + (p.IsReadOnly ? "лише для читання" : "не рядок (" + p.StorageType + ")") + " — не змінено");
                return;
            }
            try
            {
                // A value that Revit rejects becomes a warning rather than a failure of the run.
                fm.Set(p, value);
            }
            catch (Exception ex)
            {
                string warning = "IFC_EXPORT_ELEMENT_TYPE_AS не прийняв «" + value + "»: " + ex.GetType().Name + ": " + ex.Message;
                warnings.Add(warning);
                log.Step(warning);
            }
        }

        /// <summary>Задає параметр, якщо він є і не лише для читання; інакше пише про це в журнал.</summary>
        private static bool TrySet(Parameter p, double value, string name, ExecLog log)
        {
            if (p == null || p.IsReadOnly)
            {
                log.Step(name + ": " + (p == null ? "параметра немає" : "лише для читання") + " — не змінено");
                return false;
            }
            // Parameter.Set returns false when Revit rejects the value. Callers use this, e.g. to
            // fall back from diameter to radius.
            bool accepted = p.Set(value);
            if (!accepted)
            {
                log.Step(name + ": Revit не прийняв значення");
            }
            return accepted;
        }

        /// <summary>
        /// The integer overload is used for the flow direction and configuration enums cast to int.
        /// </summary>
        private static bool TrySet(Parameter p, int value, string name, ExecLog log)
        {
            if (p == null || p.IsReadOnly)
            {
                log.Step(name + ": " + (p == null ? "параметра немає" : "лише для читання") + " — не змінено");
                return false;
            }
            bool accepted = p.Set(value);
            if (!accepted)
            {
                log.Step(name + ": Revit не прийняв значення");
            }
            return accepted;
        }

        /// <summary>Внутрішня петля грані — та, що має найкоротший периметр; повертає її перше ребро або null, якщо петля одна.</summary>
        private static Edge InnerLoopEdge(PlanarFace face)
        {
            EdgeArray inner = null;
            double shortest = double.MaxValue;
            foreach (EdgeArray loop in face.EdgeLoops)
            {
                // A loop's perimeter is the sum of its approximate edge lengths, and the loop with
                // the smallest sum is taken as the inner one.
                double perimeter = loop.Cast<Edge>().Sum(e => e.ApproximateLength);
                if (perimeter < shortest)
                {
                    shortest = perimeter;
                    inner = loop;
                }
            }
            // A face with a single loop yields null, which Connector turns into a RecipeException.
            if (inner == null || face.EdgeLoops.Size <= 1 || inner.Size <= 0)
            {
                return null;
            }
            return inner[0];
        }

        /// <summary>Усі непорожні Solid з геометрії, включно з вкладеними GeometryInstance.</summary>
        internal static IEnumerable<Solid> Solids(GeometryElement geometry)
        {
            if (geometry == null)
            {
                yield break;
            }
            foreach (GeometryObject obj in geometry)
            {
                Solid solid = obj as Solid;
                // Solids without faces are skipped. A GeometryInstance is searched recursively
                // through its instance geometry.
                if (solid != null && solid.Faces.Size > 0)
                {
                    yield return solid;
                    continue;
                }
                GeometryInstance instance = obj as GeometryInstance;
                if (instance != null)
                {
                    foreach (Solid s in Solids(instance.GetInstanceGeometry()))
                    {
                        yield return s;
                    }
                }
            }
        }

        // --------------------------------------------------------------------- символи плану

        private static void PlanSymbol(Document doc, PlanSymbol s, ExecLog log)
        {
            ViewType type;
            // The view name must be a ViewType member, and the first non-template ViewPlan of that
            // type is used.
            if (!Enum.TryParse(s.View, out type))
            {
                throw new RecipeException("вид «" + s.View + "» невідомий");
            }
            ViewPlan plan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(p => !p.IsTemplate && p.ViewType == type)
                ?? throw new RecipeException("у шаблоні немає виду типу " + type);
            // Symbols are drawn on a horizontal sketch plane at the view's level elevation, or at
            // 0 when the view has no level.
            double elevation = plan.GenLevel?.Elevation ?? 0.0;
            SketchPlane sketch = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, elevation)));
            XYZ o = new XYZ(0, 0, elevation);
            foreach (RecipeSeg seg in s.Segs)
            {
                // Segment coordinates are X and Y offsets from the origin at that elevation. Arcs
                // use the same from, to and through rule as body loops.
                XYZ from = At(o, XYZ.BasisX, XYZ.BasisY, seg.From[0], seg.From[1]);
                XYZ to = At(o, XYZ.BasisX, XYZ.BasisY, seg.To[0], seg.To[1]);
                Curve curve = seg.Kind == "Arc"
                    ? Arc.Create(from, to, At(o, XYZ.BasisX, XYZ.BasisY, seg.Through[0], seg.Through[1]))
                    : Line.CreateBound(from, to);
                doc.FamilyCreate.NewSymbolicCurve(curve, sketch);
            }
            log.Step("символ плану: " + type + ", сегментів " + s.Segs.Count);
        }
    }
}
