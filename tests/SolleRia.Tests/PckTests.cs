namespace SolleRia.Tests;

public class KhoiDongTests
{
    [Fact]
    public void ThamSo_RoundTrip() => Assert.Equal("x", SolleRia.ThamSo.Doc(new[] { Localization.Strings.hU(), "x" }).Goc);
}
