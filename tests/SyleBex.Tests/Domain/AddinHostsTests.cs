/*
 * Tests AddinHosts: IsAllowed accepts only whole host names from its allowed set, ignoring case.
 * Unreachable returns one message per canonical host or alias that fails its check.
 */
using SyleBex.Domain.Bim.Rfa.Recipe;
using Xunit;

namespace SyleBex.Tests.Domain;

public class AddinHostsTests
{
    [Fact]
    public void Unreachable_ListsHostNotInAllowed()
    {
        var bad = AddinHosts.Unreachable("evil.example", new[] { "ductplan.example" });
        Assert.Contains("канонічний хост «evil.example»", Assert.Single(bad));
    }

    /// <summary>
    /// A subdomain of an allowed host is refused, and a null host gives false.
    /// </summary>
    [Theory]
    [InlineData("ductplan.example", true)]
    [InlineData("DuctPlan-Prod-2.EXAMPLE", true)]
    [InlineData("api.ductplan.example", false)]
    [InlineData(null, false)]
    public void IsAllowed_MatchesWholeHostIgnoringCase(string host, bool allowed)
    {
        Assert.Equal(allowed, AddinHosts.IsAllowed(host));
    }

    [Fact]
    public void Unreachable_ChecksEveryAliasButNothingWithoutCanonicalHost()
    {
        var bad = AddinHosts.Unreachable("www.ductplan.example", new[] { "ductplan.example", "cdn.example" });
        Assert.Contains("псевдонім «cdn.example»", Assert.Single(bad));
        // An empty canonical host makes Unreachable report nothing, even when the alias list is
        // null.
        Assert.Empty(AddinHosts.Unreachable("", null));
    }
}
