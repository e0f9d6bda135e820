/*
 * Checks that ProductVersion orders a prerelease before its release, compares prerelease numbers
 * as numbers, and rejects two-part versions.
 */
using System;
using Xunit;

public class VersionTests
{
    [Fact]
    public void PrereleaseSortsBeforeRelease()
    {
        Assert.True(ProductVersion.Parse("0.13.8-beta.1").CompareTo(ProductVersion.Parse("0.13.8")) < 0);
        Assert.True(ProductVersion.Parse("0.13.8-beta.2").CompareTo(ProductVersion.Parse("0.13.8-beta.10")) < 0);
        Assert.Throws<FormatException>(() => ProductVersion.Parse("1.2"));
    }
}
