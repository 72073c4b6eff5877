using System.Reflection;
using VelsaNia.Engine.Jobs;
using VelsaNia.Engine.Repository;
using Xunit;

namespace VelsaNia.Tests;

/// <summary>
/// The CLI run through its own Main, in process. Console, job store and status file are
/// process-wide, so every CLI test belongs to this collection.
/// </summary>
[Collection("Cli")]
public sealed class CliTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velsania-cli-").FullName;

    public CliTests()
    {
        JobStore.PathOverride = Path.Combine(_root, "data", JobStore.FileName);
        RunStatus.PathOverride = Path.Combine(_root, "data", "status.json");
    }

    public void Dispose()
    {
        JobStore.PathOverride = null;
        RunStatus.PathOverride = null;
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>Runs <c>velsania</c> with <paramref name="args"/>; returns the exit code and all it printed.</summary>
    internal static (int Code, string Output) Velsania(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            var main = Assembly.Load("velsania").EntryPoint!;
            return ((int)main.Invoke(null, [args])!, output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public void HelpExitsZero()
    {
        var (code, output) = Velsania("help");

        Assert.Equal(0, code);
        Assert.NotEmpty(output.Trim());
    }

    [Fact]
    public void UnknownCommandGivesTheUsageCode()
    {
        Assert.Equal(64, Velsania("no-such-command").Code);
    }

    [Fact]
    public void InitMakesARepositoryThatSnapshotsLists()
    {
        var repository = Path.Combine(_root, "repo");

        Assert.Equal(0, Velsania("init", repository, "--no-encryption").Code);
        Assert.True(RepositoryLayout.LooksLikeRepository(repository));
        Assert.Equal(0, Velsania("snapshots", repository).Code);
    }
}
