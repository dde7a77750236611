using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SyleBex.Domain.Bim.Rfa.Recipe
{
    public static class RecipeSchema
    {
        /// <summary>
        /// New recipes default to this value. Needed can return less, so a recipe may declare a
        /// higher version than its content requires.
        /// </summary>
        public const int Current = 2;

        /// <summary>Мiнiмальна версiя схеми, потрiбна вмiсту рецепта.</summary>
        public static int Needed(FamilyRecipe recipe)
        {
            // ≥2: більше одного коннектора, очікування по коннекторах або формула параметра.
            if (recipe.Connectors.Count > 1 || recipe.Expect?.Connectors != null)
                return 2;
            // Only null counts as "no formula", so an empty-string Formula still requires version
            // 2.
            foreach (var p in recipe.Parameters)
                if (p.Formula != null) return 2;
            // Version 1 means at most one connector, Expect or Expect.Connectors null, and no
            // parameter formulas. Connectors and Parameters must be non-null.
            return 1;
        }
    }

    // VALUE CONTRACT for the Revit add-in / catalog diff.
    //
    // Numeric fields named ...Mm are millimetres. Strings that a consumer must parse back
    // are formatted with RecipeNumbers.Format (4 dp, invariant culture). -0 is suppressed.

    [DataContract] public sealed class FamilyRecipe
    {
        /// <summary>
        /// This defaults to Current, not to Needed(this), and is written as set.
        /// </summary>
        [DataMember(Order = 1)] public int SchemaVersion { get; set; } = RecipeSchema.Current;
        [DataMember(Order = 2)] public string FamilyName { get; set; } = "";
        [DataMember(Order = 3)] public string Category { get; set; } = "OST_DuctTerminal";
        [DataMember(Order = 4)] public string Mount { get; set; } = "Wall";
        [DataMember(Order = 5)] public string Format { get; set; } = "R2022";
        [DataMember(Order = 6)] public string System { get; set; } = "SupplyAir";
        [DataMember(Order = 7)] public bool FamilyShared { get; set; } = false;

        /// <summary>
        /// These initializers run only for objects built in code. DataContractSerializer does not
        /// run them, so a member absent from the input reads back as null.
        /// </summary>
        [DataMember(Order = 8)]  public List<MaterialSpec> Materials { get; set; } = new();
        [DataMember(Order = 9)] public List<RecipeBody> Bodies { get; set; } = new();
        [DataMember(Order = 10)] public List<ConnectorSpec> Connectors { get; set; } = new();
        [DataMember(Order = 11)] public List<ParamSpec> Parameters { get; set; } = new();
        [DataMember(Order = 12)] public List<TypeRow> Types { get; set; } = new();
        [DataMember(Order = 13)] public List<PlanSymbol> PlanSymbols { get; set; } = new();

        /// <summary>The 3D ground truth to verify the rebuilt family against.</summary>
        [DataMember(Order = 14)] public ExpectSpec Expect { get; set; } = new();
    }

    [DataContract] public sealed class LodSpec
    {
        [DataMember(Order = 1)] public bool Coarse { get; set; }
        [DataMember(Order = 2)] public bool Medium { get; set; }
        [DataMember(Order = 3)] public bool Fine { get; set; }
    }

    /// <summary>
    /// The recipe's own coordinate frame: origin, X direction and normal.
    /// </summary>
    [DataContract] public sealed class WorkFrame
    {
        /// <summary>
        /// The three components are x, y and z. By default, XDir is world X and Normal is world Z.
        /// </summary>
        [DataMember(Order = 1)] public double[] Origin { get; set; } = new double[3];
        [DataMember(Order = 2)] public double[] XDir { get; set; } = new[] { 1d, 0d, 0d };
        [DataMember(Order = 3)] public double[] Normal { get; set; } = new[] { 0d, 0d, 1d };
    }

    /// <summary>Сегмент контуру у площинi робочої рамки.</summary>
    [DataContract] public sealed class RecipeSeg
    {
        [DataMember(Order = 1)] public string Kind { get; set; } = "Line";
        /// <summary>
        /// From and To each have two coordinates in the work-frame plane.
        /// </summary>
        [DataMember(Order = 2)] public double[] From { get; set; } = new double[2];
        [DataMember(Order = 3)] public double[] To { get; set; } = new double[2];
        /// <summary>Лише для Arc; iнакше null.</summary>
        [DataMember(Order = 4)] public double[] Through { get; set; }
    }

    /// <summary>Замкнена петля сегментів.</summary>
    [DataContract] public sealed class RecipeLoop
    {
        [DataMember(Order = 1)] public List<RecipeSeg> Segs { get; set; } = new();
    }

    [DataContract] public sealed class RecipeBody
    {
        [DataMember(Order = 1)] public string Kind { get; set; } = "Extrusion";
        [DataMember(Order = 2)] public string Name { get; set; } = "";
        [DataMember(Order = 3)] public LodSpec Lod { get; set; } = new LodSpec();
        [DataMember(Order = 4)] public WorkFrame WorkFrame { get; set; } = new WorkFrame();
        [DataMember(Order = 5)] public List<RecipeLoop> Loops { get; set; } = new();
        [DataMember(Order = 6)] public double Start { get; set; }
        [DataMember(Order = 7)] public double End { get; set; }
        [DataMember(Order = 8)] public double[] Axis { get; set; }
        [DataMember(Order = 9)] public double StartAngle { get; set; }
        [DataMember(Order = 10)] public double EndAngle { get; set; }
        [DataMember(Order = 11)] public List<double[]> ClosedFaces { get; set; }
        [DataMember(Order = 12)] public string MaterialParam { get; set; } = "";
        [DataMember(Order = 13)] public string VisibleParam { get; set; }
    }

    [DataContract] public sealed class ConnectorSpec
    {
        /// <summary>"Rectangular" | "Round".</summary>
        [DataMember(Order = 1)] public string Profile { get; set; } = "Rectangular";
        [DataMember(Order = 2)] public double WidthMm { get; set; }
        [DataMember(Order = 3)] public double HeightMm { get; set; }
        [DataMember(Order = 4)] public double DiameterMm { get; set; }
        /// <summary>Name of the <see cref="RecipeBody"/> that hosts this connector.</summary>
        [DataMember(Order = 5)] public string HostBody { get; set; } = "";
        /// <summary>
        /// The default is +Z, matching the WorkFrame Normal default.
        /// </summary>
        [DataMember(Order = 6)] public double[] FaceNormal { get; set; } = new[] { 0d, 0d, 1d };
        [DataMember(Order = 7)] public bool UseInnerLoop { get; set; }
        [DataMember(Order = 8)] public string System { get; set; } = "SupplyAir";
        [DataMember(Order = 9)] public string FlowDirection { get; set; } = "In";
        [DataMember(Order = 10)] public string FlowConfig { get; set; } = "Preset";
        [DataMember(Order = 11)] public string FlowParam { get; set; } = "";
        /// <summary>
        /// When null, this is left out of the output, and a reader sees null when it is absent.
        /// </summary>
        [DataMember(Order = 12, EmitDefaultValue = false)] public double[] WidthDir { get; set; }
    }

    [DataContract] public sealed class ParamSpec
    {
        [DataMember(Order = 1)] public string Name { get; set; } = "";
        /// <summary>"Text" | "Length" | "Angle" | "Number" | "YesNo".</summary>
        [DataMember(Order = 2)] public string Spec { get; set; } = "Text";
        [DataMember(Order = 3)] public string Group { get; set; } = "IdentityData";
        [DataMember(Order = 4)] public bool IsInstance { get; set; }
        [DataMember(Order = 5)] public string SharedGuid { get; set; }
        [DataMember(Order = 6)] public string BuiltIn { get; set; }
        [DataMember(Order = 7)] public string Value { get; set; } = "";
        [DataMember(Order = 8)] public string CatalogColumn { get; set; }
        /// <summary>Revit <c>FamilyParameter.Formula</c> rule. Null when the parameter has none.</summary>
        [DataMember(Order = 9, EmitDefaultValue = false)] public string Formula { get; set; }
    }

    [DataContract] public sealed class TypeValue
    {
        [DataMember(Order = 1)] public string Param { get; set; } = "";
        [DataMember(Order = 2)] public string Value { get; set; } = "";
    }

    [DataContract] public sealed class TypeRow
    {
        [DataMember(Order = 1)] public string Name { get; set; } = "";
        [DataMember(Order = 2)] public List<TypeValue> Values { get; set; } = new();
    }

    [DataContract] public sealed class MaterialSpec
    {
        [DataMember(Order = 1)] public string Name { get; set; } = "";
        /// <summary>
        /// There are three components. The default 255,255,255 is white.
        /// </summary>
        [DataMember(Order = 2)] public int[] Rgb { get; set; } = new[] { 255, 255, 255 };
    }

    /// <summary>
    /// Symbolic lines for a view at family level, built from the same segments as
    /// <see cref="RecipeSeg"/>.
    /// </summary>
    [DataContract] public sealed class PlanSymbol
    {
        [DataMember(Order = 1)] public string View { get; set; } = "";
        [DataMember(Order = 2)] public List<RecipeSeg> Segs { get; set; } = new();
    }

    [DataContract] public sealed class BodyVolume
    {
        [DataMember(Order = 1)] public string Body { get; set; } = "";
        [DataMember(Order = 2)] public double VolumeMm3 { get; set; }
    }

    /// <summary>
    /// 3D ground truth the rebuilt model is measured against. Tolerances travel with the
    /// expectation.
    /// </summary>
    [DataContract] public sealed class ExpectSpec
    {
        [DataMember(Order = 1)] public double[] BboxMm { get; set; } = new double[6]; // minX,minY,minZ,maxX,maxY,maxZ
        [DataMember(Order = 2)] public double BboxTolMm { get; set; }
        [DataMember(Order = 3)] public List<BodyVolume> BodyVolumesMm3 { get; set; } = new();
        [DataMember(Order = 4)] public double VolumeTolPct { get; set; }
        /// <summary>The entry <see cref="ConnectorSpec"/>; other connectors travel in
        /// <see cref="Connectors"/>.</summary>
        [DataMember(Order = 5)] public double[] ConnectorOriginMm { get; set; } = new double[3];
        /// <summary>
        /// The default is the zero vector, not a unit normal, unlike ConnectorSpec.FaceNormal.
        /// </summary>
        [DataMember(Order = 6)] public double[] ConnectorNormal { get; set; } = new double[3];
        /// <summary>
        /// By default, this array is empty, which means no size until it is set.
        /// </summary>
        [DataMember(Order = 7)] public double[] ConnectorSizeMm { get; set; } = new double[0]; // [W,H] rect / [D] round
        [DataMember(Order = 8)] public double ConnectorTolMm { get; set; }
        [DataMember(Order = 9)] public double ConnectorNormalTol { get; set; }
        [DataMember(Order = 10)] public List<TypeValue> ParamValues { get; set; } = new();

        /// <summary>
        /// This is the expected value checked against the rebuilt family. It is kept apart from
        /// FamilyRecipe.FamilyShared.
        /// </summary>
        [DataMember(Order = 11)] public bool FamilyShared { get; set; } = false;
        /// <summary>Per-connector ground truth, mirroring <see cref="FamilyRecipe.Connectors"/>
        /// by index; null is not written.</summary>
        [DataMember(Order = 12, EmitDefaultValue = false)] public List<ExpectConnector> Connectors { get; set; }
    }

    /// <summary>Per-connector expected values for <see cref="ExpectSpec.Connectors"/>,
    /// parallel to the entry's ConnectorOriginMm/ConnectorNormal/ConnectorSizeMm.</summary>
    [DataContract] public sealed class ExpectConnector
    {
        [DataMember(Order = 1)] public double[] OriginMm { get; set; } = new double[3];
        /// <summary>
        /// The default is the zero vector, the same as ExpectSpec.ConnectorNormal.
        /// </summary>
        [DataMember(Order = 2)] public double[] Normal { get; set; } = new double[3];
        [DataMember(Order = 3)] public double[] SizeMm { get; set; } = new double[0];
    }

    public static class RecipeNumbers
    {
        /// <summary>Decimal places every emitted numeric string is rounded to.</summary>
        public const int Decimals = 4;

        /// <summary>
        /// Round to the contract precision. Normalises IEEE -0 to 0.
        /// </summary>
        public static double Round(double v)
        {
            // Ties round away from zero instead of to even, which is the Math.Round default.
            var r = System.Math.Round(v, Decimals, System.MidpointRounding.AwayFromZero);
            // A small negative value such as -0.00004 rounds to -0.0. That compares equal to 0 and
            // is replaced with +0, so Format never writes "-0".
            return r == 0d ? 0d : r;
        }

        /// <summary>Canonical scalar formatting: 4 dp, invariant, no trailing zeros.</summary>
        public static string Format(double v)
        {
            // "0.####" drops trailing zeros and a bare point, so 2.5 becomes "2.5", 3.0 becomes
            // "3" and 1.23456 becomes "1.2346". Invariant culture always uses "." and no group
            // separator, whatever the thread culture.
            return Round(v).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string s, out double v)
        {
            // Float accepts a sign, a decimal point, an exponent and surrounding whitespace, but
            // no thousands separators. On failure, including null, it returns false with v = 0.
            // Anything Format writes parses back to the rounded value.
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }
    }
}
