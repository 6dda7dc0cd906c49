using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AX.Base;

/// <summary>What one start of a tool asks the running copy: <c>activate</c>, <c>open</c> a file (seek <see cref="At"/> seconds),
/// or <c>open</c> several sent <see cref="Paths"/>; <see cref="Frame"/> is the asker's window frame, <see cref="Note"/> a line to show.</summary>
public sealed record ToolMessage(string Cmd, string? Path = null, double? At = null, string? Frame = null, string? Note = null)
{
    public IReadOnlyList<string> Paths { get; init; } = [];

    /// <summary>Whether the message carries sent paths rather than one file.</summary>
    [JsonIgnore] public bool IsSend => Paths.Count > 0;

    public static ToolMessage Activate { get; } = new("activate");

    public static ToolMessage Send(IReadOnlyList<string> paths) => new("open") { Paths = paths };
}

public static class ToolArgs
{
    /// <summary>Takes <c>--send</c> and every argument after it out of <paramref name="args"/>: those are the sent paths, made full. Null without <c>--send</c>.</summary>
    public static List<string>? TakeSend(List<string> args)
    {
        var at = args.IndexOf("--send");
        if (at < 0) return null;
        var paths = args.Skip(at + 1).Where(p => !string.IsNullOrWhiteSpace(p)).Select(System.IO.Path.GetFullPath).ToList();
        args.RemoveRange(at, args.Count - at);
        return paths;
    }
}

/// <summary>The one running copy of a tool: holds its name for as long as it lives and takes the messages later starts hand over.</summary>
public sealed class ToolHost : IDisposable
{
    readonly Mutex _claim;
    readonly string _pipe;
    readonly CancellationTokenSource _stop = new();

    ToolHost(Mutex claim, string pipe) => (_claim, _pipe) = (claim, pipe);

    /// <summary>The pipe a tool listens on; per user, as a message only goes to the same user's copy.</summary>
    internal static string PipeName(string name) => $"AX.{name}.{Environment.UserName}";

    /// <summary>Claims <paramref name="name"/>, in this user's session when <paramref name="perUser"/> or else machine-wide;
    /// null when another copy already holds it.</summary>
    public static ToolHost? Claim(string name, bool perUser)
    {
        var claim = new Mutex(false, (perUser ? @"Local\" : @"Global\") + PipeName(name), out var created);
        if (created) return new ToolHost(claim, PipeName(name));
        claim.Dispose();
        return null;
    }

    /// <summary>Takes messages, one JSON line each answered "ok", on background tasks; <paramref name="received"/> runs there.</summary>
    public void Listen(Action<ToolMessage> received) => _ = Task.Run(() => ListenAsync(received, _stop.Token));

    async Task ListenAsync(Action<ToolMessage> received, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = new NamedPipeServerStream(_pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(stop);
                // Read while the next instance already waits: a start that comes meanwhile is not turned away.
                _ = ReadAsync(server, received, stop);
            }
            catch (OperationCanceledException) { server?.Dispose(); return; }
            catch (Exception ex)
            {
                server?.Dispose();
                CrashGuard.Log("tool-host", ex);
                try { await Task.Delay(250, stop); } catch (OperationCanceledException) { return; }
            }
        }
    }

    static async Task ReadAsync(NamedPipeServerStream server, Action<ToolMessage> received, CancellationToken stop)
    {
        await using (server)
            try
            {
                using var reader = new StreamReader(server, Encoding.UTF8);
                using var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
                while (await reader.ReadLineAsync(stop) is { } line)
                {
                    if (Parse(line) is { } message) received(message);
                    await writer.WriteLineAsync("ok");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { CrashGuard.Log("tool-host", ex); }
    }

    static ToolMessage? Parse(string line)
    {
        try { return JsonSerializer.Deserialize<ToolMessage>(line) is { Cmd: not null } message ? message : null; }
        catch (JsonException) { return null; }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _claim.Dispose();
    }
}

public static class SecondInstance
{
    /// <summary>Hands <paramref name="message"/> to the copy holding <paramref name="name"/> and waits for its "ok";
    /// a connection dropped unanswered is tried again. False (and logged) when none answers within five seconds.</summary>
    public static async Task<bool> HandOffAsync(string name, ToolMessage message)
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        for (var tries = 0; ; tries++)
            try
            {
                if (tries > 0) await Task.Delay(50, cancel.Token);
                await using var pipe = new NamedPipeClientStream(".", ToolHost.PipeName(name), PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.ConnectAsync(cancel.Token);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                await writer.WriteLineAsync(JsonSerializer.Serialize(message));
                if (await reader.ReadLineAsync(cancel.Token) == "ok") return true;
            }
            catch (IOException) when (!cancel.IsCancellationRequested) { }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or UnauthorizedAccessException)
            {
                CrashGuard.Log("hand-off", ex);
                return false;
            }
    }
}
