using SybeTix.SafeFs.Win32;
using Xunit;

public class SafeFsTests
{
    [Fact]
    public void X() { Assert.True(true); }
}
