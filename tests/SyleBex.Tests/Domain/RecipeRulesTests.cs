/*
 * Tests the narrow checks in RecipeRules, each starting from ValidRecipe.Build with one thing
 * changed. All reports Check's problems and reaches Structure only when Check finds none. The
 * tests also cover Check's schema-version and family-name rules, the two name charsets,
 * FormulaParts, ConnectorAxis, Expected, FormatProblem and OutputPath.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using SyleBex.Domain.Bim.Rfa.Recipe;
using Xunit;
using static SyleBex.Domain.Bim.Rfa.Recipe.RecipeRules;
using static SyleBex.Tests.Domain.ValidRecipe;

namespace SyleBex.Tests.Domain;

public class RecipeRulesTests
{
    [Fact]
    public void All_AcceptsValidRecipe()
    {
        Assert.Empty(All(Build()));
    }

    [Fact]
    public void All_ReportsStructureOnlyOnceCheckPasses()
    {
        // With an empty name and a bad category together, only the Check fault appears. The
        // category fault from Structure surfaces once the name is restored.
        var r = Build();
        r.FamilyName = "";
        r.Category = "DuctTerminal";
        Assert.Contains("порожнє", Assert.Single(All(r)));
        r.FamilyName = "Grille";
        Assert.Contains("BuiltInCategory", Assert.Single(All(r)));
    }

    [Theory]
    [InlineData(1, false, null)]
    [InlineData(0, false, "схеми рецепта 0")]
    [InlineData(3, false, "схеми рецепта 3")]
    [InlineData(1, true, "потрібна 2")]
    public void Check_SchemaVersionMustBeKnownAndCoverContent(int version, bool twoConnectors, string fragment)
    {
        // Version 1 fits the one-connector recipe, 0 and 3 are unknown, and a second connector
        // calls for version 2.
        var r = Build();
        r.SchemaVersion = version;
        if (twoConnectors) r.Connectors.Add(r.Connectors[0]);
        var problems = Check(r);
        if (fragment == null) Assert.Empty(problems);
        else Assert.Contains(fragment, Assert.Single(problems));
    }

    [Theory]
    [InlineData(null, "порожнє")]
    [InlineData("../x", "(«..», «/»)")]
    [InlineData("a..b", "(«..»)")]
    [InlineData("a\\b", "(«\\»)")]
    [InlineData("C:x", "(«:»)")]
    [InlineData("Решітка", "[A-Za-z0-9._-]")]
    public void Check_FamilyNameGetsOneMessagePerFault(string name, string fragment)
    {
        // Each name carries a single fault, and Check reports it as one message that names the
        // offending pieces.
        var r = Build();
        r.FamilyName = name;
        Assert.Contains(fragment, Assert.Single(Check(r)));
    }

    [Fact]
    public void Check_FamilyNameOver120CharsIsReportedBesideCharsetFault()
    {
        var r = Build();
        // Exactly 120 characters passes. A 121st adds a length message, and a leading non-Latin
        // letter adds a separate charset message, giving two.
        r.FamilyName = new string('a', 120);
        Assert.Empty(Check(r));
        r.FamilyName += "a";
        Assert.Contains("довше за 120", Assert.Single(Check(r)));
        r.FamilyName = "Ж" + r.FamilyName;
        Assert.Equal(2, Check(r).Count);
    }

    [Theory]
    [InlineData("Grille_1.5-a", true, true)]
    [InlineData("Решітка 1", true, false)]
    [InlineData("a\tb", false, false)]
    public void RevitNameOkAndIsSafeName_ApplyTheirCharsets(string name, bool revitOk, bool safe)
    {
        // RevitNameOk allows spaces and Cyrillic but not a tab. IsSafeName allows only Latin
        // letters, digits, dot, underscore and hyphen.
        Assert.Equal(revitOk, RevitNameOk(name));
        Assert.Equal(safe, IsSafeName(name));
    }

    [Fact]
    public void FormulaParts_SplitsNameAndDivisor()
    {
        // Whitespace around both the name and the divisor is trimmed.
        Assert.True(FormulaParts(" Width / 12 ", out var name, out var divisor));
        Assert.Equal(("Width", 12), (name, divisor));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("a/b/2")]
    [InlineData("/2")]
    [InlineData(" /2")]
    [InlineData("W/")]
    [InlineData("W/-2")]
    [InlineData("W/0")]
    [InlineData("W/99999999999")]
    public void FormulaParts_RefusesAnythingButNameOverPositiveInt(string formula)
    {
        // These are refused: null, more than one slash, an empty or blank name, and a missing,
        // negative, zero or beyond-int divisor (99999999999 > 2147483647).
        Assert.False(FormulaParts(formula, out _, out _));
    }

    /// <summary>
    /// X along the width direction counts as AxisAlong in either sign and for any width-vector
    /// length. A 0.5° offset still counts, but 1° does not. X at right angles is AxisAcross even
    /// with a normal of length 3. A non-unit X, a zero normal or a null X gives AxisOblique.
    /// </summary>
    [Theory]
    [InlineData("1 0 0", "0 0 1", "1 0 0", AxisAlong)]
    [InlineData("1 0 0", "0 0 1", "-2 0 0", AxisAlong)]
    [InlineData("0.99996 0.00873 0", "0 0 1", "1 0 0", AxisAlong)] // 0.5°
    [InlineData("0.99985 0.01745 0", "0 0 1", "1 0 0", AxisOblique)] // 1°
    [InlineData("1 0 0", "0 0 3", "0 1 0", AxisAcross)]
    [InlineData("2 0 0", "0 0 1", "1 0 0", AxisOblique)]
    [InlineData("1 0 0", "0 0 0", "1 0 0", AxisOblique)]
    [InlineData(null, "0 0 1", "1 0 0", AxisOblique)]
    public void ConnectorAxis_ClassifiesXAgainstWidthDirection(string x, string normal, string widthDir, int axis)
    {
        Assert.Equal(axis, ConnectorAxis(V(x), V(normal), V(widthDir)));
    }

    /// <summary>
    /// Splits a space-separated invariant-culture vector into an array, and passes null through for
    /// the missing-vector case.
    /// </summary>
    private static double[] V(string s) => s?.Split(' ').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void Expected_UsesSingleFieldsForEntryConnectorUnlessListIsPresent()
    {
        var r = Build();
        // Without a list, index 0 yields an entry built from the single fields that shares their
        // size array. Any other index yields null.
        var e = Expected(r, 0);
        Assert.Same(r.Expect.ConnectorSizeMm, e.SizeMm);
        Assert.Null(Expected(r, 1));
        Assert.Null(Expected(r, -1));
        // Once a list is set it replaces the single fields. Indexes come from the list, and an
        // empty list gives null even for index 0.
        r.Expect.Connectors = new() { e, new ExpectConnector() };
        Assert.Same(r.Expect.Connectors[1], Expected(r, 1));
        Assert.Null(Expected(r, 2));
        r.Expect.Connectors.Clear();
        Assert.Null(Expected(r, 0));
        r.Expect = null;
        Assert.Null(Expected(r, 0));
    }

    [Theory]
    [InlineData("R2022", 2023, null)]
    [InlineData("R2022", 2024, "2022–2023, а у вас Revit 2024 — завантажте рецепт для Revit 2024")]
    [InlineData("R9", 2022, "формату «R9»")]
    [InlineData("R2022", 2021, "Revit 2021 не підтримується")]
    public void FormatProblem_NamesTheFormatThisRevitNeeds(string format, int revit, string fragment)
    {
        // R2022 covers Revit 2022 and 2023. Later versions are told which recipe to fetch, and
        // unknown formats and versions before 2022 each get their own message.
        var problem = FormatProblem(format, revit);
        if (fragment == null) Assert.Null(problem);
        else Assert.Contains(fragment, problem);
    }

    /// <summary>
    /// The temp path built here serves as the output folder, and expected paths are derived from it
    /// with Path.Combine.
    /// </summary>
    private static readonly string Out = Path.Combine(Path.GetTempPath(), "sylebex-out");

    [Fact]
    public void OutputPath_JoinsFolderAndName()
    {
        Assert.Equal(Path.Combine(Out, "a.rfa"), OutputPath(Out, "a.rfa", out var problem));
        Assert.Null(problem);
        // A trailing separator on the folder does not produce a doubled separator.
        Assert.Equal(Path.Combine(Out, "a.rfa"), OutputPath(Out + Path.DirectorySeparatorChar, "a.rfa", out _));
    }

    [Theory]
    [InlineData(null, "a.rfa", "тека не задана")]
    [InlineData("", "a.rfa", "тека не задана")]
    [InlineData("OUT", "a/b.rfa", "«a/b.rfa»")]
    [InlineData("OUT", "a..rfa", "«a..rfa»")]
    [InlineData("OUT", ".", "поза текою")]
    public void OutputPath_RefusesMissingFolderAndNamesLeavingIt(string folder, string fileName, string fragment)
    {
        // InlineData needs constants, so OUT stands for the temp folder. Names containing a
        // separator or ".." are refused and quoted, and "." resolves to the folder itself, so it
        // counts as outside it.
        Assert.Null(OutputPath(folder == "OUT" ? Out : folder, fileName, out var problem));
        Assert.Contains(fragment, problem);
    }

    [Fact]
    public void OutputPath_AllowsAtMost259Characters()
    {
        // The full folder length, plus one separator, plus this name comes to 259. For example, a
        // 30-character folder gets a 228-character name. One more character makes 260, which is
        // refused.
        var name = new string('a', 258 - Path.GetFullPath(Out).Length);
        Assert.Equal(259, OutputPath(Out, name, out _).Length);
        Assert.Null(OutputPath(Out, name + "a", out var problem));
        Assert.Contains("довший за 259", problem);
    }
}
