using FenveVex.App;
using Xunit;

namespace FenveVex.Tests.App;

public sealed class UpdateParseTests
{
    private static readonly string Digest = new('a', 64);

    private static string Manifest(string version, string url, string sha256)
        => $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{sha256}}"}""";

    [Fact]
    public void MatchingVersionAddressAndDigestAreAccepted()
    {
        var release = UpdateService.Parse(Manifest("1.2.0", "https://updates.example/deskstats/downloads/DeskStats-Setup-1.2.0.exe", Digest));
        Assert.Equal("1.2.0", release.Version);
    }

    [Theory]
    [InlineData("0.9", "https://updates.example/deskstats/downloads/DeskStats-Setup-0.9.exe")]
    [InlineData("1.2.0", "https://updates.example/deskstats/downloads/DeskStats-Setup-1.1.0.exe")]
    [InlineData("1.2.0", "http://updates.example/deskstats/downloads/DeskStats-Setup-1.2.0.exe")]
    [InlineData("1.2.0", "https://elsewhere.example/deskstats/downloads/DeskStats-Setup-1.2.0.exe")]
    [InlineData("1.2.0", "https://updates.example/deskstats/downloads/DeskStats-Setup-1.2.0.exe?x=1")]
    public void OtherVersionsAndAddressesAreRefused(string version, string url)
        => Assert.Throws<InvalidDataException>(() => UpdateService.Parse(Manifest(version, url, Digest)));

    [Theory]
    [InlineData("abc")]
    [InlineData("zzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzz")]
    public void ADigestThatIsNotSha256HexIsRefused(string sha256)
        => Assert.Throws<InvalidDataException>(() => UpdateService.Parse(Manifest("1.2.0", "https://updates.example/deskstats/downloads/DeskStats-Setup-1.2.0.exe", sha256)));
}
