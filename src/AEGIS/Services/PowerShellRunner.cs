using System.Diagnostics;
using System.Text;
using System.Text.Json;
using AEGIS.Models;

namespace AEGIS.Services;

/// <summary>
/// Runs the scripts under Scripts through Windows PowerShell. Query scripts print one JSON object;
/// work scripts print progress and write a summary JSON file.
/// </summary>
public sealed class PowerShellRunner
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public Task<LocalEnvironmentResult?> DiscoverLocalEnvironmentAsync()
    {
        return RunJsonAsync<LocalEnvironmentResult>("Get-LocalEnvironment.ps1");
    }

    public Task<DomainConnectionResult?> TestDomainConnectionAsync(string domain, string domainController)
    {
        return RunJsonAsync<DomainConnectionResult>(
            "Test-DomainConnection.ps1",
            ("DomainName", domain),
            ("DomainController", domainController));
    }

    public Task<PrerequisiteCheckResult?> CheckPrerequisitesAsync(string domain)
    {
        return RunJsonAsync<PrerequisiteCheckResult>("Test-Prerequisites.ps1", ("DomainName", domain));
    }

    public async Task<SourcePackageExportResult> ExportSourcePackageAsync(string domain, string outputDirectory)
    {
        return await RunJsonAsync<SourcePackageExportResult>(
            "Export-SourcePackage.ps1",
            ("DomainName", domain),
            ("OutputDirectory", outputDirectory))
            ?? throw new InvalidDataException("The source-package export returned no result.");
    }

    /// <summary>
    /// Reads the last JSON object line the script printed. A script that printed none throws with
    /// its error output.
    /// </summary>
    private static async Task<T?> RunJsonAsync<T>(string scriptFileName, params (string Name, string Value)[] arguments)
    {
        ScriptProcessResult run = await RunScriptAsync(scriptFileName, arguments);
        string? json = run.Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(line => line.StartsWith('{'));

        if (json is null)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(run.Error)
                ? $"{scriptFileName} returned no result (exit code {run.ExitCode})."
                : run.Error.Trim());
        }

        return JsonSerializer.Deserialize<T>(json, JsonOptions);
    }

    /// <summary>
    /// Runs a work script. Status and the other result fields come from the summary file it writes;
    /// a script that fails or writes no summary gives ERROR.
    /// </summary>
    internal static async Task<T> RunWorkScriptAsync<T>(
        string scriptFileName,
        string summaryPath,
        params (string Name, string Value)[] arguments)
        where T : WorkflowRunResult, new()
    {
        ScriptProcessResult run = await RunScriptAsync(scriptFileName, arguments);
        T result = run.ExitCode == 0 && File.Exists(summaryPath)
            ? JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(summaryPath), JsonOptions) ?? new T()
            : new T { Status = "ERROR" };

        result.ExitCode = run.ExitCode;
        result.ConsoleOutput = (run.Output + Environment.NewLine + run.Error).Trim();
        result.SummaryPath = File.Exists(summaryPath) ? summaryPath : string.Empty;
        return result;
    }

    /// <summary>
    /// The one place a script process starts: resolves the script, passes each non-blank argument
    /// as -Name value, and reads both output streams to the end.
    /// </summary>
    private static async Task<ScriptProcessResult> RunScriptAsync(string scriptFileName, (string Name, string Value)[] arguments)
    {
        using ResolvedScriptHandle script = await ProtectedScriptResolver.ResolveAsync(AppContext.BaseDirectory, scriptFileName);

        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script.ScriptPath })
        {
            startInfo.ArgumentList.Add(argument);
        }

        foreach ((string name, string value) in arguments)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                startInfo.ArgumentList.Add("-" + name);
                startInfo.ArgumentList.Add(value);
            }
        }

        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Windows PowerShell could not be started.");
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return new ScriptProcessResult(process.ExitCode, await output, await error);
    }

    private sealed record ScriptProcessResult(int ExitCode, string Output, string Error);
}
