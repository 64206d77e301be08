/*
 * Runs external programs, captures their output, applies a per-call timeout, and wraps PowerShell
 * scripts so that a script failure becomes a failed CommandResult. ExecuteAsync reads an ambient
 * token from InspectionCancellation, starts the process, reads both output streams at the same
 * time, and races them against a deadline linked to that token. PowerShellAsync encodes the
 * script, runs it through ExecuteAsync and turns any non-success into an exception through
 * RequireSuccess. PowerShell blocks on that task, and Literal quotes text for use inside such
 * scripts.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FennoRio.TcpTweaker;

public sealed record CommandResult(
    int ExitCode,
    string Output,
    string Error,
    bool TimedOut)
{
    public bool Success => !TimedOut && ExitCode == 0;

    /// <summary>
    /// Returns trimmed stdout on success and throws otherwise. A timeout gets its own message
    /// because the killed command may or may not have taken effect.
    /// </summary>
    public string RequireSuccess() => Success
        ? Output.Trim()
        : throw new InvalidOperationException(TimedOut
            ? "The operation timed out; inspect current state before retrying."
            : $"Command failed ({ExitCode}): {Error} {Output}");
}

public static class CommandRunner
{
    /// <summary>
    /// Because this is AsyncLocal, a caller can set a token once and it reaches every ExecuteAsync
    /// awaited beneath it. When unset it is CancellationToken.None, which never cancels.
    /// </summary>
    internal static readonly AsyncLocal<CancellationToken> InspectionCancellation = new();

    public static async Task<CommandResult> ExecuteAsync(string executable, string arguments, int timeoutMs = 15000)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo(executable, arguments)
            { UseShellExecute = false, CreateNoWindow = true,
              RedirectStandardOutput = true, RedirectStandardError = true } };
        var cancellation = InspectionCancellation.Value;
        // Checked before Start, so an already-cancelled workflow never launches a process.
        cancellation.ThrowIfCancellationRequested();
        process.Start();
        // Both pipes are drained at the same time before waiting for exit; otherwise a child that
        // fills one pipe buffer could block forever.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // The linked source fires on whichever comes first, the ambient token or the timeout
        // (15000 ms by default, 30000 for PowerShell).
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeoutMs);
        try
        {
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            // The readers can still be draining after the process exits, so they wait under the
            // same deadline.
            await Task.WhenAll(output, error).WaitAsync(deadline.Token).ConfigureAwait(false);
            return new CommandResult(process.ExitCode, await output, await error, false);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException if the process has already exited; that case
            // is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Preserve global cancellation (e.g. window closing) for workflows,
            // but model a true per-command deadline as a command outcome.
            cancellation.ThrowIfCancellationRequested();
            // Partial output is kept only if a reader had already finished; otherwise the result
            // holds an empty string. The exit code is -1.
            return new CommandResult(-1, output.IsCompletedSuccessfully ? output.Result : "",
                error.IsCompletedSuccessfully ? error.Result : "", true);
        }
    }

    private static (string Executable, string Arguments) BuildPowerShellInvocation(string script)
    {
        // Stop turns non-terminating errors into exceptions for the catch, which writes the
        // message to stderr and exits 1, so ExecuteAsync sees a nonzero code.
        var wrapped = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; "
            + "try { " + script + " } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
        // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces, so the script needs no command-line quoting.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
        var executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        return (executable, "-NoProfile -NonInteractive -EncodedCommand " + encoded);
    }

    public static async Task<string> PowerShellAsync(string script, int timeoutMs = 30000)
    {
        var invocation = BuildPowerShellInvocation(script);
        var result = await ExecuteAsync(invocation.Executable, invocation.Arguments, timeoutMs)
            .ConfigureAwait(false);
        return result.RequireSuccess();
    }

    public static string PowerShell(string script, int timeoutMs = 30000)
        => PowerShellAsync(script, timeoutMs).GetAwaiter().GetResult();

    /// <summary>
    /// Doubles embedded single quotes inside a single-quoted PowerShell string, so it's becomes
    /// 'it''s'.
    /// </summary>
    public static string Literal(string value) => "'" + value.Replace("'", "''") + "'";
}
