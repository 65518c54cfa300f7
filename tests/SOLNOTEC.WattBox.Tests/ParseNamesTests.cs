/*
 * Checks that parseNames keeps commas inside quoted names, keeps empty quoted names, trims plain
 * entries, and returns nothing for blank or null input.
 */
using SOLNOTEC.Devices;
using Xunit;

public class ParseNamesTests
{
    [Fact]
    public void QuotedPlainAndEmptyLists()
    {
        Assert.Equal(new[] { "TV, Left", "", "Amp" }, SOLNOTECWattBox.parseNames("\"TV, Left\",\"\",\"Amp\""));
        Assert.Equal(new[] { "TV", "Amp" }, SOLNOTECWattBox.parseNames(" TV , Amp"));
        Assert.Empty(SOLNOTECWattBox.parseNames(" "));
        Assert.Empty(SOLNOTECWattBox.parseNames(null));
    }
}
