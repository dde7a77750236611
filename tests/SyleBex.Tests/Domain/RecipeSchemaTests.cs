/*
 * Tests RecipeSchema.Needed. The valid one-connector recipe needs schema 1, and it needs 2 once
 * there are several connectors, a connector expectation list, or a formula parameter.
 */
using SyleBex.Domain.Bim.Rfa.Recipe;
using Xunit;

namespace SyleBex.Tests.Domain;

public class RecipeSchemaTests
{
    [Theory]
    [InlineData("nothing", 1)]
    [InlineData("no expectation", 1)]
    [InlineData("second connector", 2)]
    [InlineData("empty connector expectations", 2)]
    [InlineData("empty formula", 2)]
    public void Needed_IsTwoOnlyForSeveralConnectorsOrFormulas(string change, int needed)
    {
        var r = ValidRecipe.Build();
        switch (change)
        {
            case "no expectation": r.Expect = null; break;
            case "second connector": r.Connectors.Add(new ConnectorSpec()); break;
            case "empty connector expectations": r.Expect.Connectors = new(); break;
            // An empty formula string still counts as a formula.
            case "empty formula": r.Parameters.Add(ValidRecipe.Param("Half", "Length", "")); break;
        }
        Assert.Equal(needed, RecipeSchema.Needed(r));
    }
}
