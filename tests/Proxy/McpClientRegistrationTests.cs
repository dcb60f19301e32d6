/*
 * Tests that the proxy's --mcp-* commands edit per-user client config files inside a temporary
 * folder used as HOME, and report each client's state as JSON on standard output. Run builds an
 * McpClientRegistration, captures what TryRun prints by swapping Console.Out, and parses it, while
 * Client picks one entry of the printed clients array by its id. HOME and CODEX_HOME are
 * process-wide and are changed for every test, which is why the collection turns parallel runs
 * off. The tests cover status, register and unregister in turn, an unknown client, arguments that
 * are no command, and an unreadable config.
 */
using System.Text.Json.Nodes;
using Xunit;
using ZalreRel.Mcp;

namespace MelnotorHWP.Tests.Proxy;

/// <summary>Runs alone: it points HOME, which every per-user folder derives from, at a folder of its own.</summary>
[CollectionDefinition(nameof(HomeFolder), DisableParallelization = true)]
public sealed class HomeFolder;

/// <summary>The proxy's --mcp-* commands, as Program.cs builds the registration, against a home folder made here.</summary>
[Collection(nameof(HomeFolder))]
public sealed class McpClientRegistrationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mcp-reg-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the values from before the
    /// override (null included), and Dispose restores exactly those.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");

    public McpClientRegistrationTests()
    {
        Environment.SetEnvironmentVariable("HOME", _root);
        // With CODEX_HOME cleared, the tests expect the config under HOME's .codex folder, where
        // they write it.
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("CODEX_HOME", _codexHome);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The register command writes host.txt and TorneLin.dll here, so they are deleted along with
    /// the temp root.
    /// </summary>
    private string ProxyDir => Path.Combine(_root, "Proxy");

    /// <summary>
    /// Exit is null when TryRun does not take the arguments as a command; Output is null when
    /// nothing was printed.
    /// </summary>
    private (int? Exit, JsonNode? Output) Run(string? companion, params string[] args)
    {
        var registration = new McpClientRegistration
        {
            ClaudeName = "MelnotorHWP",
            CodexName = "bckhwp",
            ProxyDirectory = ProxyDir,
            ProxyFileName = "TorneLin.exe",
            CompanionPath = companion,
        };
        // The finally block puts the old writer back even if TryRun throws, or later output in the
        // process would go into this StringWriter.
        var saved = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            var exit = registration.TryRun(args);
            // Empty output is not parsed, since "" is not valid JSON.
            return (exit, output.ToString() is { Length: > 0 } text ? JsonNode.Parse(text) : null);
        }
        finally { Console.SetOut(saved); }
    }

    private static JsonNode Client(JsonNode output, string id) =>
        output["clients"]!.AsArray().Single(c => (string?)c!["id"] == id)!;

    [Fact]
    public void Register_status_and_unregister_edit_the_client_configs()
    {
        // The stale bckhwp entry has an env subtable, and other is an unrelated server that
        // registration must keep.
        Directory.CreateDirectory(Path.Combine(_root, ".codex"));
        File.WriteAllText(Path.Combine(_root, ".codex", "config.toml"),
            "model = \"x\"\n\n[mcp_servers.bckhwp]\ncommand = \"old\"\n\n[mcp_servers.bckhwp.env]\nA = \"1\"\n\n[mcp_servers.other]\ncommand = \"keep\"\n");
        // The top-level "x" key and the other server must survive the claude-code registration.
        File.WriteAllText(Path.Combine(_root, ".claude.json"), "{\"mcpServers\":{\"other\":{\"command\":\"keep\"}},\"x\":1}");
        var host = Path.Combine(_root, "TalsaLor.exe");
        // Only the path matters: register records it in host.txt, which ReadCompanion reads back
        // below.
        File.WriteAllText(host, "");

        // An existing bckhwp table counts as registered but not current. claude-code has no entry,
        // and nothing sets up claude-desktop in this home.
        var (exit, status) = Run(null, "--mcp-status");
        Assert.Equal(0, exit);
        Assert.True((bool)Client(status!, "codex")["registered"]!);
        Assert.False((bool)Client(status!, "codex")["current"]!);
        Assert.False((bool)Client(status!, "claude-code")["registered"]!);
        Assert.False((bool)Client(status!, "claude-desktop")["available"]!);

        (exit, var registered) = Run(host, "--mcp-register", "codex");
        Assert.Equal(0, exit);
        Assert.True((bool)Client(registered!, "codex")["current"]!);
        var toml = File.ReadAllText(Path.Combine(_root, ".codex", "config.toml"));
        // Both the old command and the env subtable are gone, so the whole bckhwp table was
        // replaced.
        Assert.DoesNotContain("old", toml);
        Assert.DoesNotContain("A = ", toml);
        Assert.Contains("[mcp_servers.other]\ncommand = \"keep\"", toml);
        // TOML basic strings escape backslashes, so Windows paths appear with doubled separators.
        Assert.Contains("command = \"" + Path.Combine(ProxyDir, "TorneLin.exe").Replace("\\", "\\\\") + "\"", toml);
        Assert.Equal(host, McpClientRegistration.ReadCompanion(ProxyDir, "host.txt"));
        Assert.True(File.Exists(Path.Combine(ProxyDir, "TorneLin.dll")));

        (exit, registered) = Run(host, "--mcp-register", "claude-code");
        Assert.True((bool)Client(registered!, "claude-code")["current"]!);
        var claude = JsonNode.Parse(File.ReadAllText(Path.Combine(_root, ".claude.json")))!;
        Assert.Equal(1, (int)claude["x"]!);
        Assert.Equal("keep", (string?)claude["mcpServers"]!["other"]!["command"]);
        Assert.Equal(Path.Combine(ProxyDir, "TorneLin.exe"), (string?)claude["mcpServers"]!["MelnotorHWP"]!["command"]);

        (exit, var removed) = Run(null, "--mcp-unregister", "claude-code");
        Assert.Equal(0, exit);
        Assert.False((bool)Client(removed!, "claude-code")["registered"]!);
        Assert.True((bool)Client(removed!, "codex")["current"]!);
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(Path.Combine(_root, ".claude.json")))!["mcpServers"]!["other"]);
    }

    [Fact]
    public void Unknown_client_fails_and_other_arguments_are_no_command()
    {
        // An unknown client id fails with exit 1, and the error names the id.
        var (exit, output) = Run(null, "--mcp-register", "vim");
        Assert.Equal(1, exit);
        Assert.False((bool)output!["ok"]!);
        Assert.Contains("vim", (string?)output["error"]);

        // A null exit means TryRun did not treat the arguments as a command, both for unrelated
        // options and for none.
        Assert.Null(Run(null, "--pipe-name", "bckhwp-mcp-x").Exit);
        Assert.Null(Run(null).Exit);
    }

    [Fact]
    public void A_broken_config_is_reported_and_left_as_it_is()
    {
        // A .claude.json that is not JSON makes register fail, and the file keeps its exact text.
        File.WriteAllText(Path.Combine(_root, ".claude.json"), "{ broken");

        var (exit, output) = Run(null, "--mcp-register", "claude-code");

        Assert.Equal(1, exit);
        Assert.False((bool)output!["ok"]!);
        Assert.Equal("{ broken", File.ReadAllText(Path.Combine(_root, ".claude.json")));
    }
}
