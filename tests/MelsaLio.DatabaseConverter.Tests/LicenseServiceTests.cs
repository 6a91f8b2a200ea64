using Xunit;

namespace MelsaLio.DatabaseConverter.Tests;

public sealed class LicenseServiceTests
{
    [Fact]
    public void RefusesEmptyForeignAndConsumedCodes()
    {
        Assert.False(LicenseService.Validate(" \r\n", "AAAA-BBBB-CCCC-DDDD-EEEE", out var empty));
        Assert.False(LicenseService.Validate(Convert.ToBase64String(new byte[256]), "AAAA-BBBB-CCCC-DDDD-EEEE", out var foreign));
        Assert.False(LicenseService.Validate("non è base64!", "AAAA-BBBB-CCCC-DDDD-EEEE", out var garbled));
        var code = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        LicenseService.Consume(code);
        // The inserted newline checks that whitespace is ignored when matching an already consumed
        // code.
        Assert.False(LicenseService.Validate(code.Insert(4, "\n"), "AAAA-BBBB-CCCC-DDDD-EEEE", out var consumed));
        Assert.Equal(foreign, garbled);
        // Foreign and garbled codes give the same reason. Empty, foreign and consumed codes each
        // give a different one.
        Assert.Equal(3, new[] { empty, foreign, consumed }.Distinct().Count());
    }
}
