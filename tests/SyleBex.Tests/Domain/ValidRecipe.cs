/*
 * Each call builds new, independent recipe parts, so every test can mutate its own copy freely.
 * Tests also reuse Param, Body and Line to add parts that are valid on their own.
 */
using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.Tests.Domain;

/// <summary>Smallest recipe that passes RecipeRules.All: one extrusion body, one connector, one type.</summary>
internal static class ValidRecipe
{
    /// <summary>
    /// The 300×150 connector matches the body's rectangle, and the single type sets Width to 300.
    /// </summary>
    public static FamilyRecipe Build() => new()
    {
        FamilyName = "Grille_300x150",
        Parameters = { Param("Width", "Length") },
        Bodies = { Body("Body") },
        Connectors = { new ConnectorSpec { WidthMm = 300, HeightMm = 150, HostBody = "Body" } },
        Types = { new TypeRow { Name = "300x150", Values = { new TypeValue { Param = "Width", Value = "300" } } } },
    };

    /// <summary>
    /// Group is always Geometry, because a group such as Other is refused by Structure.
    /// </summary>
    public static ParamSpec Param(string name, string spec, string formula = null) =>
        new() { Name = name, Spec = spec, Group = "Geometry", Formula = formula };

    /// <summary>
    /// One closed loop runs counter-clockwise around a 300×150 rectangle, extruded to 50 with all
    /// three detail levels on.
    /// </summary>
    public static RecipeBody Body(string name) => new()
    {
        Name = name,
        Lod = new LodSpec { Coarse = true, Medium = true, Fine = true },
        Loops = { new RecipeLoop { Segs = { Line(0, 0, 300, 0), Line(300, 0, 300, 150), Line(300, 150, 0, 150), Line(0, 150, 0, 0) } } },
        End = 50,
    };

    public static RecipeSeg Line(double x0, double y0, double x1, double y1) =>
        new() { From = new[] { x0, y0 }, To = new[] { x1, y1 } };
}
