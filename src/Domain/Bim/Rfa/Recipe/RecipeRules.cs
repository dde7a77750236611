/*
 * Validates a family recipe that comes from outside before any family is built, and turns each
 * broken rule into a readable message; it throws only on a null recipe. All runs the header checks
 * in Check, and only when they pass does it run Structure. Structure walks parameters, materials,
 * bodies, connectors, connector expectations, types and plan symbols in that order, collecting
 * every problem. Within Structure the parameter dictionary feeds the formula, body, connector and
 * type checks, and the body name set feeds the connector host checks. The remaining members build
 * output paths, match recipe formats to Revit versions, classify a connector axis and parse simple
 * formulas.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyleBex.Domain.Bim.Rfa.Recipe;

/// <summary>
/// Правила рецепта, що зводяться до повідомлень про помилку: рецепт — зовнішній вхід, тож перевіряється
/// при читанні, до побудови сімейства.
/// </summary>
public static class RecipeRules
{
    /// <summary>Межі імені сімейства й шляху; символи, які Revit не бере в іменах (\ : { } [ ] | ; &lt; &gt; ? ` ~).</summary>
    public const int MaxFamilyNameLength = 120;
    public const int MaxPathLength = 259;
    /// <summary>
    /// Used both as the allowed deviation of a unit vector's length from 1 and as the largest
    /// absolute cosine between two directions that still counts as perpendicular.
    /// </summary>
    public const double FrameOrthoTol = 0.001;
    /// <summary>
    /// Checked character by character in RevitNameOk, which also rejects control characters even
    /// though they are not in this string.
    /// </summary>
    public const string RevitForbiddenChars = "\\:{}[]|;<>?`~";

    /// <summary>Вісь x паралельна напряму ширини конектора.</summary>
    public const int AxisAlong = 1;
    /// <summary>Вісь x паралельна normal×widthDir.</summary>
    public const int AxisAcross = -1;
    /// <summary>Вісь x коса до обох напрямів (або вхід непридатний).</summary>
    public const int AxisOblique = 0;

    /// <summary>Усі вимоги разом: спершу рецепт, потім його структура.</summary>
    public static List<string> All(FamilyRecipe recipe)
    {
        // Structure is skipped while the header has problems, so a caller sees structural messages
        // only once the schema version and family name pass.
        var problems = Check(recipe);
        return problems.Count > 0 ? problems : Structure(recipe);
    }

    /// <summary>Ім’я без жодного символу, який Revit забороняє в найменуванні.</summary>
    public static bool RevitNameOk(string name)
    {
        // Null and empty names fail before the loop; a single forbidden or control character
        // anywhere rejects the whole name.
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var c in name)
        {
            if (RevitForbiddenChars.IndexOf(c) >= 0 || char.IsControl(c)) return false;
        }
        return true;
    }

    // -------- рецепт --------

    /// <summary>Вимоги до рецепта: версія схеми й ім’я сімейства; повертає порушення (порожньо — рецепт придатний).</summary>
    public static List<string> Check(FamilyRecipe recipe)
    {
        if (recipe == null) throw new ArgumentNullException("recipe");
        var problems = new List<string>();
        // The version must lie in 1…RecipeSchema.Current, and only then is it compared with the
        // version the recipe's content needs, so a recipe gets at most one schema message.
        if (recipe.SchemaVersion < 1 || recipe.SchemaVersion > RecipeSchema.Current)
        {
            problems.Add("невідома версія схеми рецепта " + recipe.SchemaVersion +
                         " (додаток знає 1…" + RecipeSchema.Current + ")");
        }
        else if (recipe.SchemaVersion < RecipeSchema.Needed(recipe))
        {
            problems.Add("рецепт версії " + recipe.SchemaVersion + " має те, чого ця версія не знає " +
                         "(кілька конекторів чи формулу) — потрібна " + RecipeSchema.Needed(recipe));
        }
        var name = recipe.FamilyName ?? "";
        // An empty name returns early, because the path, character-set and length rules below
        // would only restate the same problem.
        if (name.Length == 0) { problems.Add("ім’я сімейства порожнє"); return problems; }
        // Шлях у назві називаємо окремо, а не лише як символ поза [A-Za-z0-9._-].
        var pathHits = new List<string>();
        // Every path marker found is listed, so «../a» reports both «..» and «/» in one message.
        if (name.IndexOf("..", StringComparison.Ordinal) >= 0) pathHits.Add("«..»");
        if (name.IndexOf('/') >= 0) pathHits.Add("«/»");
        if (name.IndexOf('\\') >= 0) pathHits.Add("«\\»");
        if (name.IndexOf(':') >= 0) pathHits.Add("«:»");
        // A name with path markers gets only the path message; the character-set check runs only
        // when there are none, even though those markers would fail it too.
        if (pathHits.Count > 0)
        {
            problems.Add("ім’я сімейства містить шлях (" + string.Join(", ", pathHits) + "): «" + name + "»");
        }
        else if (!IsSafeName(name))
        {
            problems.Add("ім’я сімейства має символ поза [A-Za-z0-9._-]: «" + name + "»");
        }
        // Length is checked independently, so an over-long name with a bad character yields two
        // messages.
        if (name.Length > MaxFamilyNameLength)
        {
            problems.Add("ім’я сімейства довше за " + MaxFamilyNameLength + " символів (" + name.Length + ")");
        }
        return problems;
    }

    /// <summary>Непорожнє ім’я лише з [A-Za-z0-9._-].</summary>
    public static bool IsSafeName(string name)
    {
        // Only ASCII letters, digits, dot, underscore and hyphen pass, so a space or any non-ASCII
        // letter fails; dots are allowed here, which is why «..» is tested separately by callers.
        if (name.Length == 0) return false;
        foreach (var c in name)
        {
            var safe = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                       || c == '.' || c == '_' || c == '-';
            if (!safe) return false;
        }
        return true;
    }

    /// <summary>Як одинична вісь x лежить щодо напряму ширини конектора: AxisAlong, AxisAcross або AxisOblique
    /// (так само за непридатного входу).</summary>
    public static int ConnectorAxis(double[] x, double[] normal, double[] widthDir)
    {
        // Any missing or non-3D vector yields AxisOblique, the same answer as a genuinely skewed
        // axis.
        if (x == null || normal == null || widthDir == null || x.Length != 3 || normal.Length != 3 || widthDir.Length != 3) return AxisOblique;
        var xL = Length(x);
        var nL = Length(normal);
        var wL = Length(widthDir);
        // x must be a unit vector within 0.0001, while normal and widthDir may have any non-zero
        // length because the dot products below are divided by their lengths.
        if (Math.Abs(xL - 1) > 0.0001 || nL == 0 || wL == 0) return AxisOblique;
        // An absolute cosine of at least 0.9999 counts both parallel and antiparallel x as along
        // the width.
        if (Math.Abs(Dot(x, widthDir)) / (xL * wL) >= 0.9999) return AxisAlong;
        // nw is normal × widthDir, the in-face direction across the width. Example: x=(1,0,0),
        // normal=(0,0,1), widthDir=(0,1,0) gives a dot of 0 with widthDir and nw=(-1,0,0), whose
        // cosine with x has absolute value 1, so the result is AxisAcross.
        var nw = new[]
        {
            normal[1] * widthDir[2] - normal[2] * widthDir[1],
            normal[2] * widthDir[0] - normal[0] * widthDir[2],
            normal[0] * widthDir[1] - normal[1] * widthDir[0]
        };
        var nwL = Length(nw);
        // nwL is zero when normal and widthDir are parallel; no across direction exists then, and
        // the result is AxisOblique.
        if (nwL > 0 && Math.Abs(Dot(x, nw)) / (xL * nwL) >= 0.9999) return AxisAcross;
        return AxisOblique;
    }

    /// <summary>Контрольовані конектори рецепта; без Expect.Connectors — один за ConnectorOriginMm (схема 1).</summary>
    public static ExpectConnector Expected(FamilyRecipe recipe, int index)
    {
        if (recipe == null) throw new ArgumentNullException("recipe");
        var expect = recipe.Expect;
        // No expectations or a negative index gives null rather than throwing.
        if (expect == null || index < 0) return null;
        // When a Connectors list exists it alone is used, even if the schema-1 fields are also
        // filled; an index past its end gives null.
        if (expect.Connectors != null)
        {
            return index < expect.Connectors.Count ? expect.Connectors[index] : null;
        }
        // Схема 1: рецепт мав лише один конектор.
        if (index != 0) return null;
        // A new ExpectConnector is built on each call from the three schema-1 fields, which are
        // assigned without any check.
        return new ExpectConnector
        {
            OriginMm = expect.ConnectorOriginMm,
            Normal = expect.ConnectorNormal,
            SizeMm = expect.ConnectorSizeMm
        };
    }

    /// <summary>Формула у вигляді «параметр / ціле число» (лише власні параметри, без домішок).</summary>
    public static bool FormulaParts(string formula, out string name, out int divisor)
    {
        // Outputs start empty, so failures before the split leave name empty and divisor 0; later
        // failures may leave the parsed name set.
        name = "";
        divisor = 0;
        if (string.IsNullOrEmpty(formula)) return false;
        var slash = formula.LastIndexOf('/');
        // Exactly one slash, not at position 0, is required: «a/b/2» and «/2» both fail.
        if (slash <= 0 || formula.IndexOf('/') != slash) return false;
        name = formula.Substring(0, slash).Trim();
        var digits = formula.Substring(slash + 1).Trim();
        if (name.Length == 0 || digits.Length == 0) return false;
        foreach (var c in digits)
        {
            // Only ASCII digits are accepted, so signs, inner spaces and decimal points fail
            // before parsing.
            if (c < '0' || c > '9') return false;
        }
        // NumberStyles.None also refuses signs and whitespace, a value too big for int fails
        // TryParse, and the divisor must be at least 1. So «W/0» fails, while «Width / 2» yields
        // name «Width» and divisor 2.
        return int.TryParse(digits, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out divisor) && divisor >= 1;
    }

    /// <summary>Скалярний добуток.</summary>
    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    private static double Length(double[] a) => Math.Sqrt(Dot(a, a));

    /// <summary>
    /// Compares element by element with no tolerance; a null on either side counts as different,
    /// even when both are null.
    /// </summary>
    private static bool Same(double[] a, double[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) return false; }
        return true;
    }

    /// <summary>
    /// Collects every structural problem without stopping at the first. Each body and each
    /// connector contributes at most one line, with its own items joined by «; ».
    /// </summary>
    public static List<string> Structure(FamilyRecipe recipe)
    {
        if (recipe == null) throw new ArgumentNullException("recipe");
        var problems = new List<string>();
        // Category and mount are compared ordinally and case-sensitively, so «ost_…» or «wall» are
        // rejected.
        if (recipe.Category == null || !recipe.Category.StartsWith("OST_", StringComparison.Ordinal))
        {
            problems.Add("категорія «" + recipe.Category + "» — не BuiltInCategory (OST_…)");
        }
        if (recipe.Mount != "Wall" && recipe.Mount != "Ceiling")
        {
            problems.Add("монтаж «" + recipe.Mount + "» невідомий (Wall | Ceiling)");
        }
        if (FormatYear(recipe.Format) == 0)
        {
            problems.Add("формат «" + recipe.Format + "» невідомий (R2022 | R2024)");
        }
        if (!IsSystem(recipe.System))
        {
            problems.Add("система «" + recipe.System + "» невідома (SupplyAir | ReturnAir | ExhaustAir)");
        }

        // параметри
        var byName = new Dictionary<string, ParamSpec>(StringComparer.Ordinal);
        // The first pass fills byName, so the formula pass, bodies, connectors and types can look
        // up parameters regardless of declaration order.
        foreach (var p in recipe.Parameters)
        {
            // A duplicate is reported and skipped: byName keeps the first declaration, and the
            // duplicate's other fields go unchecked.
            if (string.IsNullOrEmpty(p.Name) || byName.ContainsKey(p.Name))
            {
                problems.Add("параметр із порожнім або повторним ім’ям «" + p.Name + "»");
                continue;
            }
            byName[p.Name] = p;
            // Revit бере в імені не всі символи
            if (!RevitNameOk(p.Name))
            {
                problems.Add("параметр «" + p.Name + "»: ім’я з символом, якого Revit не бере (\\:{}[]|;<>?`~)");
            }
            if (!IsSpec(p.Spec)) problems.Add("параметр «" + p.Name + "»: Spec «" + p.Spec + "» невідомий");
            if (!IsGroup(p.Group)) problems.Add("параметр «" + p.Name + "»: група «" + p.Group + "» невідома");
            // For a shared parameter only the first failing of these three checks is reported; one
            // with both SharedGuid and BuiltIn also faces the ALL_MODEL_ check below.
            if (p.SharedGuid != null)
            {
                if (p.BuiltIn != null)
                {
                    problems.Add("параметр «" + p.Name + "» не може бути спільним і вбудованим водночас");
                }
                else if (!TryGuid(p.SharedGuid))
                {
                    problems.Add("параметр «" + p.Name + "»: GUID «" + p.SharedGuid + "» не читається");
                }
                else if (SharedParamText.DataTypeOf(p.Spec) == null)
                {
                    problems.Add("параметр «" + p.Name + "»: спільний із Spec «" + p.Spec +
                                 "», якого немає у файлі спільних параметрів");
                }
            }
            if (p.BuiltIn != null && !p.BuiltIn.StartsWith("ALL_MODEL_", StringComparison.Ordinal))
            {
                problems.Add("параметр «" + p.Name + "»: вбудований «" + p.BuiltIn + "» поза переліком ALL_MODEL_*");
            }
        }
        // The second pass checks formulas only once all names are known.
        foreach (var p in recipe.Parameters)
        {
            if (p.Formula == null) continue;
            string formulaName;
            int divisor;
            // The checks are chained, so each formula parameter gets at most one message.
            if (!FormulaParts(p.Formula, out formulaName, out divisor))
            {
                problems.Add("параметр «" + p.Name + "»: формула «" + p.Formula + "» — поки лише «параметр / ціле число»");
            }
            else if (p.BuiltIn != null || p.SharedGuid != null)
            {
                problems.Add("параметр «" + p.Name + "»: формула — лише для власного параметра (не вбудованого й не спільного)");
            }
            else if (p.Value.Length > 0)
            {
                problems.Add("параметр «" + p.Name + "»: має формулу — значення не задається");
            }
            else
            {
                ParamSpec source;
                // The source must be declared, carry no formula of its own (so formula chains are
                // refused), share the target's Spec and be numeric, which rules out Text, Url and
                // Material.
                if (!byName.TryGetValue(formulaName, out source) || source.Formula != null ||
                    source.Spec != p.Spec || source.Spec == "Text" || source.Spec == "Url" || source.Spec == "Material")
                {
                    problems.Add("параметр «" + p.Name + "»: формула ділить «" + formulaName +
                                 "», а це має бути оголошене число того самого виду й без власної формули");
                }
                else if (source.IsInstance && !p.IsInstance)
                {
                    // A type parameter may not be derived from an instance parameter; deriving an
                    // instance parameter from a type parameter is allowed.
                    problems.Add("параметр «" + p.Name + "»: параметр типу не може рахуватися з параметра екземпляра «" + formulaName + "»");
                }
            }
        }

        // матеріали
        foreach (var m in recipe.Materials)
        {
            // RGB must be exactly three values, each 0…255 per InByte; the Revit name rule runs
            // only when this shape check passes.
            if (string.IsNullOrEmpty(m.Name) || m.Rgb == null || m.Rgb.Length != 3 ||
                !InByte(m.Rgb))
            {
                problems.Add("матеріал «" + m.Name + "»: потрібні ім’я і три числа RGB 0…255");
            }
            else if (!RevitNameOk(m.Name))
            {
                problems.Add("матеріал «" + m.Name + "»: ім’я з символом, якого Revit не бере (\\:{}[]|;<>?`~)");
            }
        }

        // тіла
        var bodyNames = new HashSet<string>(StringComparer.Ordinal);
        // Zero bodies is reported, but the loop still runs over the empty list and later sections
        // are still checked.
        if (recipe.Bodies.Count == 0) problems.Add("рецепт без жодного тіла");
        foreach (var b in recipe.Bodies)
        {
            var bodyProblems = new List<string>();
            // bodyNames.Add returns false on a repeat, so the second body with the same name is
            // flagged; the set filled here later resolves connector host bodies.
            if (string.IsNullOrEmpty(b.Name) || !bodyNames.Add(b.Name)) bodyProblems.Add("порожнє або повторне ім’я");
            if (b.Lod == null || (!b.Lod.Coarse && !b.Lod.Medium && !b.Lod.Fine)) bodyProblems.Add("не видиме на жодному рівні деталізації");
            if (!FrameOk(b.WorkFrame)) bodyProblems.Add("робоча площина: потрібні Origin/XDir/Normal по 3 числа, ненульові й перпендикулярні осі");
            if (b.MaterialParam.Length > 0)
            {
                ParamSpec driver;
                // A non-empty MaterialParam must name a declared parameter whose Spec is Material.
                if (!byName.TryGetValue(b.MaterialParam, out driver) || driver.Spec != "Material") bodyProblems.Add("параметр матеріалу «" + b.MaterialParam + "» не оголошено як Material");
            }
            if (b.VisibleParam != null && !byName.ContainsKey(b.VisibleParam)) bodyProblems.Add("параметр видимості «" + b.VisibleParam + "» не оголошено");
            switch (b.Kind)
            {
                case "Extrusion":
                    if (b.Loops.Count == 0 || !LoopsOk(b.Loops)) bodyProblems.Add("видавлення без петель або з непридатним сегментом");
                    // Equal start and end give a zero-length extrusion; an end below the start is
                    // accepted.
                    if (b.End == b.Start) bodyProblems.Add("видавлення нульової довжини");
                    break;
                case "Revolution":
                    if (b.Loops.Count != 1 || !LoopsOk(b.Loops)) bodyProblems.Add("обертання потребує рівно одного придатного профілю");
                    // Axis holds [u0, v0, u1, v1], and the two points must differ in at least one
                    // coordinate.
                    if (b.Axis == null || b.Axis.Length != 4 || (b.Axis[0] == b.Axis[2] && b.Axis[1] == b.Axis[3])) bodyProblems.Add("вісь обертання — [u0, v0, u1, v1] двома різними точками");
                    // The sweep must be positive and at most 360: Start 0, End 360 passes, while
                    // Start 90, End 90 fails.
                    if (!(b.EndAngle > b.StartAngle && b.EndAngle - b.StartAngle <= 360)) bodyProblems.Add("кути обертання: EndAngle > StartAngle, розгортка ≤ 360°");
                    break;
                case "FreeForm":
                    // Fewer than four faces, or any face that is null or not exactly nine numbers,
                    // fails.
                    if (b.ClosedFaces == null || b.ClosedFaces.Count < 4 || !b.ClosedFaces.TrueForAll(f => f != null && f.Length == 9))
                    {
                        bodyProblems.Add("FreeForm — щонайменше 4 трикутники по 9 чисел");
                    }
                    break;
                default:
                    bodyProblems.Add("вид «" + b.Kind + "» невідомий (Extrusion | Revolution | FreeForm)");
                    break;
            }
            if (bodyProblems.Count > 0) problems.Add("тіло «" + b.Name + "»: " + string.Join("; ", bodyProblems));
        }

        // конектори
        for (int i = 0; i < recipe.Connectors.Count; i++)
        {
            var c = recipe.Connectors[i];
            var items = new List<string>();
            // The host must match a name collected in the body pass; a repeated body name still
            // resolves, because its first occurrence was added.
            if (!bodyNames.Contains(c.HostBody)) items.Add("тіла-господаря «" + c.HostBody + "» немає");
            // The face normal must be three numbers with a length of at least 1e-9.
            if (c.FaceNormal == null || c.FaceNormal.Length != 3 || Len(c.FaceNormal) < 1e-9)
            {
                items.Add("нормаль грані — три числа, ненульова");
            }
            if (c.Profile == "Rectangular")
            {
                // The negated comparisons also reject NaN sizes.
                if (!(c.WidthMm > 0) || !(c.HeightMm > 0)) items.Add("прямокутний без ширини й висоти");
                // напрям ширини необов’язковий; якщо заданий — одиничний і в площині грані
                if (c.WidthDir != null)
                {
                    // WidthDir must be three numbers, unit-length within FrameOrthoTol, with an
                    // absolute cosine to the face normal of at most FrameOrthoTol. The normal's
                    // shape is rechecked so the dot product never reads a null or short array.
                    var ok = c.WidthDir.Length == 3 && !(Math.Abs(Len(c.WidthDir) - 1) > FrameOrthoTol) &&
                             c.FaceNormal != null && c.FaceNormal.Length == 3 && Len(c.FaceNormal) > 1e-9 &&
                             !(Math.Abs(c.WidthDir[0] * c.FaceNormal[0] + c.WidthDir[1] * c.FaceNormal[1] + c.WidthDir[2] * c.FaceNormal[2]) / Len(c.FaceNormal) > FrameOrthoTol);
                    if (!ok) items.Add("напрям ширини — три числа, одиничний, у площині грані");
                }
            }
            else if (c.Profile == "Round")
            {
                if (!(c.DiameterMm > 0)) items.Add("круглий без діаметра");
                // A width direction on a round connector is reported rather than ignored.
                if (c.WidthDir != null) items.Add("напрям ширини — лише для прямокутного");
            }
            else
            {
                items.Add("профіль «" + c.Profile + "» невідомий");
            }
            if (!IsSystem(c.System)) items.Add("система «" + c.System + "» невідома");
            if (c.FlowDirection != "In" && c.FlowDirection != "Out") items.Add("напрям «" + c.FlowDirection + "» невідомий (In | Out)");
            // Preset is the only flow configuration accepted.
            if (c.FlowConfig != "Preset") items.Add("конфігурація витрати «" + c.FlowConfig + "» невідома (Preset)");
            // A non-empty FlowParam must name a declared AirFlow parameter.
            if (c.FlowParam.Length > 0)
            {
                ParamSpec flow;
                if (!byName.TryGetValue(c.FlowParam, out flow) || flow.Spec != "AirFlow")
                {
                    items.Add("параметр витрати «" + c.FlowParam + "» не оголошено як AirFlow");
                }
            }
            // Connectors are numbered from 1 in messages.
            if (items.Count > 0) problems.Add("конектор " + (i + 1) + ": " + string.Join("; ", items));
        }

        // очікування конекторів
        var expect = recipe.Expect;
        // With an explicit list, counts must match, and each entry needs a three-number origin and
        // normal and a size of one or two numbers.
        if (expect?.Connectors != null)
        {
            if (expect.Connectors.Count != recipe.Connectors.Count)
            {
                problems.Add("очікувань конекторів " + expect.Connectors.Count +
                             ", а конекторів " + recipe.Connectors.Count);
            }
            for (int i = 0; i < expect.Connectors.Count; i++)
            {
                var e = expect.Connectors[i];
                if (e == null || e.OriginMm == null || e.OriginMm.Length != 3 || e.Normal == null ||
                    e.Normal.Length != 3 || e.SizeMm == null || (e.SizeMm.Length != 1 && e.SizeMm.Length != 2))
                {
                    problems.Add("очікування конектора " + (i + 1) + ": центр і нормаль по 3 числа, розмір — 1 або 2 числа");
                }
            }
            // The first entry must equal ConnectorOriginMm, ConnectorNormal and ConnectorSizeMm
            // exactly via Same, so those fields must mirror it. A null first entry is already
            // reported above and is skipped here.
            if (expect.Connectors.Count > 0)
            {
                var first = expect.Connectors[0];
                if (first != null && (!Same(first.OriginMm, expect.ConnectorOriginMm) ||
                    !Same(first.Normal, expect.ConnectorNormal) || !Same(first.SizeMm, expect.ConnectorSizeMm)))
                {
                    problems.Add("очікування першого конектора розходяться з полями ConnectorOriginMm/ConnectorNormal/ConnectorSizeMm");
                }
            }
        }
        else if (recipe.Connectors.Count > 1)
        {
            // Without the list only one connector has expectations, so several connectors are
            // refused.
            problems.Add("конекторів " + recipe.Connectors.Count + ", а очікування — лише для першого (Expect.Connectors немає)");
        }

        // типи
        if (recipe.Types.Count == 0) problems.Add("рецепт без жодного типу");
        // Type names are checked for emptiness and repeats before the Revit character rule; each
        // type's values are checked even when its name failed.
        var typeNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in recipe.Types)
        {
            if (string.IsNullOrEmpty(t.Name) || !typeNames.Add(t.Name))
            {
                problems.Add("тип із порожнім або повторним ім’ям «" + t.Name + "»");
            }
            else if (!RevitNameOk(t.Name))
            {
                problems.Add("тип «" + t.Name + "»: ім’я з символом, якого Revit не бере (\\:{}[]|;<>?`~)");
            }
            foreach (var v in t.Values)
            {
                ParamSpec spec;
                // Each value must target a declared type parameter that has no formula; only the
                // first failing condition is reported.
                if (!byName.TryGetValue(v.Param, out spec))
                {
                    problems.Add("тип «" + t.Name + "»: параметра «" + v.Param + "» не оголошено");
                }
                else if (spec.IsInstance)
                {
                    problems.Add("тип «" + t.Name + "»: «" + v.Param + "» — параметр екземпляра, у типі його не задають");
                }
                else if (spec.Formula != null)
                {
                    problems.Add("тип «" + t.Name + "»: «" + v.Param + "» рахує формула — у типі його не задають");
                }
                else
                {
                    // Length and Angle values must parse with RecipeNumbers.TryParse; other kinds
                    // are not parsed here.
                    if ((spec.Spec == "Length" || spec.Spec == "Angle") && !RecipeNumbers.TryParse(v.Value, out _))
                    {
                        problems.Add("тип «" + t.Name + "»: «" + v.Param + "» = «" + v.Value + "» — не число InvariantCulture");
                    }
                    // An empty Material value is allowed; a non-empty one must match a recipe
                    // material name exactly.
                    if (spec.Spec == "Material" && v.Value.Length > 0 &&
                        !recipe.Materials.Exists(m => m.Name == v.Value))
                    {
                        problems.Add("тип «" + t.Name + "»: матеріалу «" + v.Value + "» немає серед матеріалів рецепта");
                    }
                }
            }
        }

        // символи плану
        foreach (var s in recipe.PlanSymbols)
        {
            // Each plan symbol needs a view name and a non-empty list of segments that pass
            // SegsOk.
            if (string.IsNullOrEmpty(s.View) || s.Segs.Count == 0 || !SegsOk(s.Segs))
            {
                problems.Add("символ плану для виду «" + s.View + "»: потрібні вид і придатні сегменти");
            }
        }
        return problems;
    }

    // -------- шлях виводу --------

    /// <summary>Повний шлях до файла в теці або null, і тоді опис причини в problem.</summary>
    public static string OutputPath(string folder, string fileName, out string problem)
    {
        problem = null;
        // A null or empty folder is refused before any path work.
        if (string.IsNullOrEmpty(folder)) { problem = "тека не задана"; return null; }
        // The file name must be one segment of [A-Za-z0-9._-] with no «..», so it cannot climb out
        // of the folder.
        if (!IsSafeName(fileName) || fileName.IndexOf("..", StringComparison.Ordinal) >= 0)
        {
            problem = "ім’я файла «" + fileName + "» поза [A-Za-z0-9._-] або містить «..»";
            return null;
        }
        var dir = Path.GetFullPath(folder);
        // The trailing separator makes the prefix check match whole folder names; without it,
        // «C:\out2\f» would start with «C:\out».
        if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            dir += Path.DirectorySeparatorChar;
        }
        var full = Path.GetFullPath(Path.Combine(dir, fileName)); // один сегмент після перевірки: поза текою — не буває
        // An ordinal, case-sensitive prefix comparison of the two resolved paths.
        if (!full.StartsWith(dir, StringComparison.Ordinal))
        {
            problem = "файл «" + full + "» лежав би поза текою «" + dir + "»";
            return null;
        }
        // A full path over MaxPathLength characters is refused with a hint to pick a shorter
        // folder.
        if (full.Length > MaxPathLength)
        {
            problem = "шлях «" + full + "» довший за " + MaxPathLength + " символів — оберіть теку ближче до кореня диска (наприклад, C:\\SyleBex)";
            return null;
        }
        return full;
    }
    /// <summary>Формат рецепта проти Revit побудови.</summary>
    public static string FormatFor(int revitMajor)
    {
        // Revit 2024 and later map to R2024, 2022–2023 map to R2022, and earlier versions map to
        // null.
        if (revitMajor >= 2024) return "R2024";
        if (revitMajor >= 2022) return "R2022";
        return null;
    }

    /// <summary>
    /// Returns null when the recipe format matches the running Revit, otherwise a user message.
    /// Example: revitMajor 2023 gives runtime R2022, so an R2024 recipe yields «…for Revit 2024 and
    /// newer, but you have Revit 2023…». revitMajor 2021 gives the unsupported message whatever the
    /// format.
    /// </summary>
    public static string FormatProblem(string recipeFormat, int revitMajor)
    {
        var runtime = FormatFor(revitMajor);
        if (runtime == null)
        {
            return "Revit " + revitMajor + " не підтримується: найстарша ціль додатка — Revit 2022.";
        }
        if (recipeFormat == runtime) return null;
        var recipeRelease = recipeFormat == "R2024" ? "Revit 2024 і новіших"
                          : recipeFormat == "R2022" ? "Revit 2022–2023" : "невідомого формату «" + recipeFormat + "»";
        var runtimeRelease = runtime == "R2024" ? "Revit 2024 і новіших" : "Revit 2022";
        return "Цей рецепт для " + recipeRelease + ", а у вас Revit " + revitMajor +
               " — завантажте рецепт для " + runtimeRelease + ".";
    }

    /// <summary>
    /// Zero marks an unknown format, and Structure tests only against zero.
    /// </summary>
    private static int FormatYear(string format) =>
        format == "R2022" ? 2022 : format == "R2024" ? 2024 : 0;
    private static bool IsSystem(string s) => s == "SupplyAir" || s == "ReturnAir" || s == "ExhaustAir";
    private static bool IsSpec(string s) => s == "Length" || s == "Angle" || s == "AirFlow" ||
                                            s == "Text" || s == "Url" || s == "Material";
    private static bool IsGroup(string g) => g == "Geometry" || g == "MechanicalAirflow" ||
                                             g == "IdentityData" || g == "Ifc" || g == "Materials";
    /// <summary>
    /// Called only after a null check; a parse failure or Guid.Empty counts as unreadable.
    /// </summary>
    private static bool TryGuid(string s)
    {
        try { return new Guid(s) != Guid.Empty; }
        catch (FormatException) { return false; }
    }
    private static bool InByte(int[] rgb)
    {
        foreach (var c in rgb) { if (c < 0 || c > 255) return false; }
        return true;
    }

    /// <summary>
    /// Has no null or length check; every caller in this class confirms three elements first.
    /// </summary>
    private static double Len(double[] v) => Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);

    /// <summary>
    /// Origin is checked only for shape. XDir and Normal must be non-zero with an absolute cosine
    /// below FrameOrthoTol, so XDir lies in the work plane.
    /// </summary>
    private static bool FrameOk(WorkFrame f)
    {
        if (f == null || f.Origin == null || f.XDir == null || f.Normal == null ||
            f.Origin.Length != 3 || f.XDir.Length != 3 || f.Normal.Length != 3) return false;
        var xl = Len(f.XDir);
        var nl = Len(f.Normal);
        if (xl < 1e-9 || nl < 1e-9) return false;
        return Math.Abs((f.XDir[0] * f.Normal[0] + f.XDir[1] * f.Normal[1] + f.XDir[2] * f.Normal[2]) / (xl * nl)) < FrameOrthoTol;
    }

    private static bool LoopsOk(List<RecipeLoop> loops)
    {
        // A null loop, or a loop with an empty segment list, fails the whole list.
        foreach (var l in loops) { if (l == null || l.Segs.Count == 0 || !SegsOk(l.Segs)) return false; }
        return true;
    }

    /// <summary>
    /// An empty list passes, so callers test Count themselves. Each segment needs 2D From and To
    /// points, an Arc also needs a 2D Through point, and any other Kind fails.
    /// </summary>
    private static bool SegsOk(List<RecipeSeg> segs)
    {
        foreach (var s in segs)
        {
            if (s.From == null || s.To == null || s.From.Length != 2 || s.To.Length != 2) return false;
            if (s.Kind == "Arc")
            {
                if (s.Through == null || s.Through.Length != 2) return false;
            }
            else if (s.Kind != "Line") return false;
        }
        return true;
    }
}
