namespace PelraRix.Tests;

public class SmokeTests
{
    [Fact]
    public void Runs() => Assert.Equal("en", L.DefaultLanguage);
}
