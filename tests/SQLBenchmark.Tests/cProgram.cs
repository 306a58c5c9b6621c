/*
 * Runs the built SQLBenchmark through the dotnet host from a chosen working folder and returns its
 * exit code together with everything it printed. It also creates a fresh temporary folder for each
 * caller and finds the repository root.
 */
using System.Diagnostics;

namespace SQLBenchmark.Tests;

/// <summary>Starts the built SQLBenchmark as a user does and collects its exit code and output.</summary>
internal static class cProgram
{
    /// <summary>
    /// Walks up from the test output folder until it finds SQLBenchmark.slnx. If no folder has it,
    /// an exception is thrown when the type is first used.
    /// </summary>
    internal static readonly string szRepository = FindRepository();

    internal static (int iExitCode, string szOutput) Run(string szWorkingFolder, params string[] aszArguments)
    {
        ProcessStartInfo oStart = new ProcessStartInfo("dotnet") { WorkingDirectory = szWorkingFolder, RedirectStandardOutput = true, RedirectStandardError = true };
        // The program DLL is taken from the test assembly's own output folder.
        oStart.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SQLBenchmark.dll"));
        foreach (string szArgument in aszArguments) { oStart.ArgumentList.Add(szArgument); }
        using Process oProcess = Process.Start(oStart)!;
        // Standard error is read in the background while standard output is read here. Otherwise a
        // full pipe could block the child process forever.
        Task<string> oError = oProcess.StandardError.ReadToEndAsync();
        string szOutput = oProcess.StandardOutput.ReadToEnd();
        // After 180 seconds the whole process tree is killed and the run fails.
        if (!oProcess.WaitForExit(180_000)) { oProcess.Kill(true); throw new TimeoutException("SQLBenchmark did not finish."); }
        // Error text is appended after standard output, so assertions search both streams.
        return (oProcess.ExitCode, szOutput + oError.Result);
    }

    internal static string TempFolder()
    {
        // The "N" format gives 32 hex digits without dashes. Nothing here deletes these folders.
        string szFolder = Path.Combine(Path.GetTempPath(), "sqlbenchmark-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(szFolder);
        return szFolder;
    }

    private static string FindRepository()
    {
        string? szFolder = AppContext.BaseDirectory;
        while (szFolder != null && !File.Exists(Path.Combine(szFolder, "SQLBenchmark.slnx"))) { szFolder = Path.GetDirectoryName(szFolder); }
        return szFolder ?? throw new InvalidOperationException("Repository root not found.");
    }
}
