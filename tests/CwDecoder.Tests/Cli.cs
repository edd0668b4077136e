using System.Diagnostics;
using System.Text;

namespace CwDecoder.Tests;

/// <summary>Runs the built program (CwDecoder.dll beside the tests) as a user runs it from a terminal.</summary>
static class Cli
{
    public static (int Code, string Out, string Err) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CwDecoder.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(300_000)) { p.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        return (p.ExitCode, so.Result, se.Result);
    }
}

/// <summary>A started process whose output is collected line by line.</summary>
sealed class Host : IDisposable
{
    readonly Process _p;
    readonly StringBuilder _out = new();
    public Host(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        _p = Process.Start(psi)!;
        _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _p.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
    }
    public string Out { get { lock (_out) return _out.ToString(); } }
    /// <summary>Waits for a line starting with <paramref name="head"/> and gives the lines so far.</summary>
    public string[] Wait(string head)
    {
        for (int i = 0; i < 600 && !Out.Split('\n').Any(l => l.StartsWith(head)); i++) Thread.Sleep(100);
        return Out.Split('\n', StringSplitOptions.TrimEntries);
    }
    public void Dispose() { try { _p.Kill(true); _p.WaitForExit(2000); } catch { } _p.Dispose(); }
}
