/*
 * Data contract for the report on a built family. Header fields identify the recipe and output
 * hashes, the Revit version and build, and the format, while nested lists describe each body,
 * connector and parameter. Order attributes fix the element order in the serialized form. Non-null
 * defaults mean a fresh report serializes empty strings, zero-filled arrays and empty lists
 * instead of nulls.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SyleBex.Domain.Bim.Rfa.Recipe;

/// <summary>
/// Звіт перевірки побудованого сімейства.
/// </summary>
[DataContract]
public sealed class RfaReport
{
    /// <summary>
    /// Starts at 2 unless the producer sets another value.
    /// </summary>
    [DataMember(Order = 1)] public int SchemaVersion { get; set; } = 2;
    [DataMember(Order = 2)] public string RecipeSha256 { get; set; } = "";
    [DataMember(Order = 3)] public string RevitVersion { get; set; } = "";
    [DataMember(Order = 4)] public string RevitBuild { get; set; } = "";
    [DataMember(Order = 5)] public string Format { get; set; } = "";
    [DataMember(Order = 6)] public List<ReportBody> Bodies { get; set; } = new List<ReportBody>();
    [DataMember(Order = 7)] public string BboxMethod { get; set; } = "";
    /// <summary>
    /// Both boxes start as six zeros, so an unfilled box serializes as zeros rather than being
    /// absent.
    /// </summary>
    [DataMember(Order = 8)] public double[] BboxMm { get; set; } = new double[6];
    [DataMember(Order = 9)] public double[] SolidBboxMm { get; set; } = new double[6];
    [DataMember(Order = 10)] public List<ReportConnector> Connectors { get; set; } = new List<ReportConnector>();
    [DataMember(Order = 11)] public List<ReportParam> Parameters { get; set; } = new List<ReportParam>();
    [DataMember(Order = 12)] public bool FamilyShared { get; set; }
    [DataMember(Order = 13)] public double ShortCurveToleranceMm { get; set; }
    [DataMember(Order = 14)] public List<string> Warnings { get; set; } = new List<string>();
    [DataMember(Order = 15)] public string RfaSha256 { get; set; } = "";
    /// <summary>
    /// Smoke starts as an empty SmokeReport rather than null.
    /// </summary>
    [DataMember(Order = 16)] public SmokeReport Smoke { get; set; } = new SmokeReport();
    [DataMember(Order = 17)] public List<string> Log { get; set; } = new List<string>();
    /// <summary>
    /// Error and AddinBuild have no default and EmitDefaultValue = false, so they are left out of
    /// the output while null.
    /// </summary>
    [DataMember(Order = 18, EmitDefaultValue = false)] public string Error { get; set; }
    [DataMember(Order = 19, EmitDefaultValue = false)] public string AddinBuild { get; set; }
}

[DataContract]
public sealed class ReportBody
{
    [DataMember(Order = 1)] public string Name { get; set; } = "";
    [DataMember(Order = 2)] public string Kind { get; set; } = "";
    [DataMember(Order = 3)] public bool IsSolid { get; set; }
    /// <summary>
    /// Per-body boxes also default to six zeros, matching the report-level boxes.
    /// </summary>
    [DataMember(Order = 4)] public double[] BboxMm { get; set; } = new double[6];
    [DataMember(Order = 5)] public double[] SolidBboxMm { get; set; } = new double[6];
    [DataMember(Order = 6)] public double VolumeMm3 { get; set; }
    [DataMember(Order = 7)] public int FaceCount { get; set; }
}

[DataContract]
public sealed class ReportConnector
{
    [DataMember(Order = 1)] public string Shape { get; set; } = "";
    [DataMember(Order = 2)] public double WidthMm { get; set; }
    [DataMember(Order = 3)] public double HeightMm { get; set; }
    [DataMember(Order = 4)] public double DiameterMm { get; set; }
    [DataMember(Order = 5)] public double[] OriginMm { get; set; } = new double[3];
    [DataMember(Order = 6)] public double[] Direction { get; set; } = new double[3];
    [DataMember(Order = 7)] public string SystemClassification { get; set; } = "";
    [DataMember(Order = 8)] public string FlowDirection { get; set; } = "";
    /// <summary>
    /// XDirection and FlowParam are omitted while null, unlike the other connector fields, which
    /// default to empty values.
    /// </summary>
    [DataMember(Order = 9, EmitDefaultValue = false)] public double[] XDirection { get; set; }
    [DataMember(Order = 10, EmitDefaultValue = false)] public string FlowParam { get; set; }
}
