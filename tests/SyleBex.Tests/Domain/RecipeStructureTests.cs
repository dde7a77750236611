/*
 * Tests RecipeRules.Structure by breaking the valid recipe in exactly one way per case and
 * requiring exactly one message that contains a fragment. Extra or cascading messages therefore
 * fail a case just as a missing one does. Body faults must carry the body's name as a prefix, and
 * connector faults the connector's number. A last set of variants must still pass All.
 */
using System;
using System.Linq;
using SyleBex.Domain.Bim.Rfa.Recipe;
using Xunit;
using static SyleBex.Tests.Domain.ValidRecipe;

namespace SyleBex.Tests.Domain;

public class RecipeStructureTests
{
    private const string Guid1 = "0f8fad5b-d9cb-469f-a165-70867728950e";

    /// <summary>
    /// Builds a fresh recipe on every call, so a change in one case never leaks into another.
    /// </summary>
    private static string OneProblem(Action<FamilyRecipe> breakIt)
    {
        var r = Build();
        breakIt(r);
        return Assert.Single(RecipeRules.Structure(r));
    }

    /// <summary>
    /// Builds a shared-parameter stub named M with no group. Setting both a GUID and a built-in
    /// name is one of the refused combinations.
    /// </summary>
    private static ParamSpec Shared(string spec, string guid, string builtIn = null) =>
        new() { Name = "M", Spec = spec, SharedGuid = guid, BuiltIn = builtIn };

    private static TypeValue Value(string param, string value = "") => new() { Param = param, Value = value };

    private static Action<FamilyRecipe> Add(params ParamSpec[] ps) => r => r.Parameters.AddRange(ps);

    /// <summary>
    /// Recipe faults: unknown category, mount, format or system; duplicate or unaccepted parameter
    /// names; bad spec, group, GUID or built-in name. Formulas fail if not name over integer,
    /// paired with a built-in name or value, or dividing a missing, mismatched-spec, formula, Text
    /// or instance parameter. Also bad materials, a duplicated body and a copied second connector.
    /// Expectation lists that are empty or disagree also fail. So do no bodies, no types, bad type
    /// names or values, and a one-number plan point.
    /// </summary>
    public static TheoryData<string, Action<FamilyRecipe>> RecipeFaults => new()
    {
        { "BuiltInCategory", r => r.Category = "DuctTerminal" },
        { "«Floor»", r => r.Mount = "Floor" },
        { "«R2023»", r => r.Format = "R2023" },
        { "«Supply»", r => r.System = "Supply" },
        { "повторним", Add(Param("Width", "Bogus")) }, // a duplicate skips the Spec check
        { "Revit не бере", Add(Param("W;x", "Length")) },
        { "Spec «Number»", Add(Param("N", "Number")) },
        { "група «Other»", r => r.Parameters[0].Group = "Other" },
        { "вбудованим", Add(Shared("Text", Guid1, "ALL_MODEL_MARK")) },
        { "GUID «xyz»", Add(Shared("Text", "xyz")) },
        { "GUID «00000000", Add(Shared("Text", Guid.Empty.ToString())) },
        { "спільних", Add(Shared("Length", Guid1)) },
        { "«FAMILY_X»", Add(Shared("Text", null, "FAMILY_X")) },
        { "поки лише", Add(Param("H", "Length", "Width * 2")) },
        { "власного", Add(new ParamSpec { Name = "H", Spec = "Length", BuiltIn = "ALL_MODEL_X", Formula = "Width / 2" }) },
        { "значення", Add(new ParamSpec { Name = "H", Spec = "Length", Formula = "Width / 2", Value = "1" }) },
        { "ділить «Depth»", Add(Param("H", "Length", "Depth / 2")) },
        { "ділить «Width»", Add(Param("H", "Angle", "Width / 2")) },
        { "ділить «H»", Add(Param("H", "Length", "Width / 2"), Param("Q", "Length", "H / 2")) },
        { "ділить «C»", Add(Param("C", "Text"), Param("H", "Text", "C / 2")) },
        { "типу не може", Add(new ParamSpec { Name = "D", Spec = "Length", IsInstance = true }, Param("H", "Length", "D / 2")) },
        { "RGB", r => r.Materials.Add(new MaterialSpec { Name = "S", Rgb = new[] { 0, 0, 256 } }) },
        { "матеріал «S|x»", r => r.Materials.Add(new MaterialSpec { Name = "S|x" }) },
        { "повторне", r => r.Bodies.Add(Body("Body")) }, // the connector is still hosted
        { "першого", r => r.Connectors.Add(r.Connectors[0]) },
        { "очікувань конекторів 0,", r => r.Expect.Connectors = new() },
        { "конектора 1:", r => r.Expect.Connectors = new() { new ExpectConnector() } },
        { "розходяться", r => r.Expect.Connectors = new() { new ExpectConnector { SizeMm = new[] { 1d } } } },
        { "жодного тіла", r => { r.Bodies.Clear(); r.Connectors.Clear(); } },
        { "жодного типу", r => r.Types.Clear() },
        { "тип із порожнім", r => r.Types.Add(new TypeRow { Name = "300x150" }) },
        { "тип «A?B»", r => r.Types.Add(new TypeRow { Name = "A?B" }) },
        { "«Depth»", r => r.Types[0].Values.Add(Value("Depth")) },
        { "екземпляра", r => r.Parameters[0].IsInstance = true },
        { "рахує формула", r => { r.Parameters.Add(Param("H", "Length", "Width / 2")); r.Types[0].Values.Add(Value("H", "1")); } },
        { "«3,5»", r => r.Types[0].Values[0].Value = "3,5" },
        { "«Copper»", r => { r.Parameters.Add(Param("Mat", "Material")); r.Types[0].Values.Add(Value("Mat", "Copper")); } },
        { "символ плану", r => r.PlanSymbols.Add(new PlanSymbol { View = "Plan", Segs = { new RecipeSeg { From = new double[1] } } }) },
    };

    [Theory]
    [MemberData(nameof(RecipeFaults))]
    public void Structure_ReportsEachBrokenRecipeRuleOnce(string fragment, Action<FamilyRecipe> breakIt)
    {
        Assert.Contains(fragment, OneProblem(breakIt));
    }

    /// <summary>
    /// Makes the body a full 360° revolution with a four-number axis, a shape that All accepts.
    /// </summary>
    private static void Revolution(RecipeBody b)
    {
        b.Kind = "Revolution";
        b.Axis = new[] { 0d, 0, 0, 1 };
        b.EndAngle = 360;
    }

    /// <summary>
    /// Replaces the body with a free-form mesh of the given number of faces, each holding nine
    /// numbers, that is, three 3D points.
    /// </summary>
    private static void FreeForm(RecipeBody b, int faces)
    {
        b.Kind = "FreeForm";
        b.ClosedFaces = Enumerable.Range(0, faces).Select(_ => new double[9]).ToList();
    }

    /// <summary>
    /// Body faults: detail levels all off together with a zero-length extrusion, reported in one
    /// message. Also a work-frame X that is refused, and a material parameter without the Material
    /// spec. Other cases: an unknown visibility parameter, no loops, an arc without a Through
    /// point, and an unknown kind. Finally: a revolution without exactly one loop, with a bad axis
    /// or with an angle over 360, and a free form with fewer than four faces.
    /// </summary>
    public static TheoryData<string, Action<RecipeBody>> BodyFaults => new()
    {
        { "деталізації; видавлення нульової довжини", b => { b.Lod = new LodSpec(); b.End = 0; } }, // one message per body
        { "площина", b => b.WorkFrame.XDir = new[] { 1, 0, 0.01 } },
        { "як Material", b => b.MaterialParam = "Width" },
        { "«Shown»", b => b.VisibleParam = "Shown" },
        { "без петель", b => b.Loops.Clear() },
        { "сегментом", b => b.Loops[0].Segs[0].Kind = "Arc" }, // no Through point
        { "«Sweep»", b => b.Kind = "Sweep" },
        { "рівно одного", b => { Revolution(b); b.Loops.Add(b.Loops[0]); } },
        { "вісь", b => { Revolution(b); b.Axis = new[] { 1d, 1, 1, 1 }; } },
        { "кути", b => { Revolution(b); b.EndAngle = 360.5; } },
        { "4 трикутники", b => FreeForm(b, 3) },
    };

    [Theory]
    [MemberData(nameof(BodyFaults))]
    public void Structure_ReportsEachBrokenBodyRuleUnderTheBody(string fragment, Action<RecipeBody> breakIt)
    {
        // Every change goes to the first body, which ValidRecipe names Body.
        var problem = OneProblem(r => breakIt(r.Bodies[0]));
        Assert.StartsWith("тіло «Body»: ", problem);
        Assert.Contains(fragment, problem);
    }

    /// <summary>
    /// Connector faults: an unknown host body, a zero normal, zero height on a rectangle, and a
    /// width direction that is not unit length or lies along the normal. Also a round connector
    /// lacking a diameter or given a width direction. And unknown profile, system, flow direction
    /// or flow config, or a flow parameter that is not AirFlow.
    /// </summary>
    public static TheoryData<string, Action<ConnectorSpec>> ConnectorFaults => new()
    {
        { "«Other» немає", c => c.HostBody = "Other" },
        { "нормаль", c => c.FaceNormal = new double[3] },
        { "прямокутний", c => c.HeightMm = 0 },
        { "ширини", c => c.WidthDir = new[] { 1.01, 0, 0 } },
        { "ширини", c => c.WidthDir = new[] { 0d, 0, 1 } }, // unit, but off the face
        { "круглий", c => c.Profile = "Round" },
        { "для прямокутного", c => { c.Profile = "Round"; c.DiameterMm = 200; c.WidthDir = new[] { 1d, 0, 0 }; } },
        { "«Oval»", c => c.Profile = "Oval" },
        { "«Air»", c => c.System = "Air" },
        { "«Both»", c => c.FlowDirection = "Both" },
        { "«Calculated»", c => c.FlowConfig = "Calculated" },
        { "AirFlow", c => c.FlowParam = "Width" },
    };

    [Theory]
    [MemberData(nameof(ConnectorFaults))]
    public void Structure_ReportsEachBrokenConnectorRuleUnderItsNumber(string fragment, Action<ConnectorSpec> breakIt)
    {
        // The number in the prefix is 1-based, so the first connector is reported as 1.
        var problem = OneProblem(r => breakIt(r.Connectors[0]));
        Assert.StartsWith("конектор 1: ", problem);
        Assert.Contains(fragment, problem);
    }

    /// <summary>
    /// Accepted: a name differing only in case, a formula listed before its source, and a shared
    /// Url parameter. Also a built-in parameter without a spec, an extrusion from 50 back to 0, and
    /// an arc with Through. Also a full revolution, a four-face free form without loops, a second
    /// connector covered by an expectation list, and a plan line.
    /// </summary>
    public static TheoryData<Action<FamilyRecipe>> AcceptedVariants => new()
    {
        Add(Param("width", "Length")),
        r => r.Parameters.Insert(0, Param("H", "Length", "Width / 2")), // formula before its source
        r => { r.Parameters.Add(Shared("Url", Guid1)); r.Parameters.Add(new ParamSpec { Name = "B", BuiltIn = "ALL_MODEL_MARK" }); },
        r => { r.Bodies[0].Start = 50; r.Bodies[0].End = 0; },
        r => { var s = r.Bodies[0].Loops[0].Segs[0]; s.Kind = "Arc"; s.Through = new[] { 150d, -20 }; },
        r => Revolution(r.Bodies[0]),
        r => { FreeForm(r.Bodies[0], 4); r.Bodies[0].Loops.Clear(); },
        // 0.0009 off the face: within tolerance only once divided by |normal| = 5.
        r => { r.Connectors[0].FaceNormal = new[] { 0d, 0, 5 }; r.Connectors[0].WidthDir = new[] { 0, 0.9999996, 0.0009 }; },
        // AirFlow type values are not checked as numbers.
        r => { r.Parameters.Add(Param("F", "AirFlow")); r.Connectors[0].FlowParam = "F"; r.Types[0].Values.Add(Value("F", "abc")); },
        r =>
        {
            // Links the whole chain: a defined material, a Material-spec parameter, the body
            // pointing at that parameter, and a type value naming the material. The «Copper» and
            // «як Material» faults each break one link of it.
            r.Materials.Add(new MaterialSpec { Name = "Steel" });
            r.Parameters.Add(Param("Mat", "Material"));
            r.Bodies[0].MaterialParam = "Mat";
            r.Types[0].Values.Add(Value("Mat", "Steel"));
        },
        r =>
        {
            // A copied connector on its own is refused. It passes once the list's first entry
            // repeats ConnectorSizeMm, and the 200 in the second entry is not compared with the
            // copied 300×150 connector.
            r.Connectors.Add(r.Connectors[0]);
            r.Expect.ConnectorSizeMm = new[] { 300d, 150 };
            r.Expect.Connectors = new() { new ExpectConnector { SizeMm = new[] { 300d, 150 } }, new ExpectConnector { SizeMm = new[] { 200d } } };
        },
        r => r.PlanSymbols.Add(new PlanSymbol { View = "Plan", Segs = { Line(0, 0, 1, 0) } }),
    };

    [Theory]
    [MemberData(nameof(AcceptedVariants))]
    public void All_AcceptsValidVariants(Action<FamilyRecipe> change)
    {
        var r = Build();
        change(r);
        Assert.Empty(RecipeRules.All(r));
    }
}
