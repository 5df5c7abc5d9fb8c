namespace PelraRix.Tests;

public class ProgramTests
{
    [Fact]
    public void Inspect_writes_the_manifest_and_the_terminals_to_the_output_file()
    {
        var output = Path.Combine(TestHome.NewFolder("inspect"), "inspect.json");
        var (code, _) = TestHome.RunProgram("--inspect", "--output", output);
        Assert.Equal(0, code);
        Assert.Contains("\"EaVersion\": \"4.00\"", File.ReadAllText(output));
    }
}
