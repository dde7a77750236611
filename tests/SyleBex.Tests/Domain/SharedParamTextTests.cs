/*
 * Tests SharedParamText. Write renders rows as a Revit shared-parameter file in UTF-16
 * little-endian, with a byte-order mark and CRLF lines. FromRecipe takes only the parameters that
 * carry a shared GUID and maps each spec to an upper-case data type.
 */
using System;
using System.Text;
using SyleBex.Domain.Bim.Rfa.Recipe;
using Xunit;

namespace SyleBex.Tests.Domain;

public class SharedParamTextTests
{
    private static readonly Guid G = new("0f8fad5b-d9cb-469f-a165-70867728950e");

    [Fact]
    public void Write_ProducesUtf16LeWithBomHoldingGroupAndParamLines()
    {
        var bytes = SharedParamText.Write(new[] { new SharedParamRow(G, "Code", "TEXT") });
        Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { bytes[0], bytes[1] });
        // Decoding starts at byte 2, which skips the FF FE mark.
        var text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        Assert.StartsWith("# This is a Revit shared parameter file.\r\n", text);
        Assert.Contains("\r\nGROUP\t1\tSyleBex\r\n", text);
        Assert.EndsWith("\r\nPARAM\t0f8fad5b-d9cb-469f-a165-70867728950e\tCode\tTEXT\t\t1\t1\t\t1\r\n", text);
    }

    [Fact]
    public void FromRecipe_TakesSharedParametersOnlyAndRefusesOnesWithoutDataType()
    {
        var r = ValidRecipe.Build();
        // A GUID wrapped in braces is accepted and parses to the same Guid. Width, which has no
        // GUID, is left out.
        r.Parameters.Add(new ParamSpec { Name = "Code", Spec = "Text", SharedGuid = "{" + G + "}" });
        r.Parameters.Add(new ParamSpec { Name = "Link", Spec = "Url", SharedGuid = G.ToString() });
        var rows = SharedParamText.FromRecipe(r);
        Assert.Equal(new[] { "Code:TEXT", "Link:URL" }, rows.ConvertAll(x => x.Name + ":" + x.DataType));
        Assert.Equal(G, rows[0].Guid);
        // Giving the Length parameter Width a GUID makes FromRecipe throw, because Length maps to
        // no data type here.
        r.Parameters[0].SharedGuid = G.ToString();
        Assert.Throws<InvalidOperationException>(() => SharedParamText.FromRecipe(r));
    }
}
