using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Handoff.Core;

/// <summary>What a second launch asks the app that is already running to do.</summary>
public sealed class Command
{
    public string Cmd { get; set; } = "";
    public List<string> Files { get; set; } = new();
    public List<string> Args { get; set; } = new();
}

/// <summary>
/// One command at a time between processes, over a per-user named pipe. Only processes
/// running as the same user may connect. Each message is a single line; line breaks in a
/// reply travel as a control character.
/// </summary>
public static class Ipc
{
    static readonly string Sep = '\u0001'.ToString();
    /// <summary>
    /// The instance key in the name keeps separate instances from answering each other.
    /// </summary>
    private static string Name => "Handoff" + Paths.InstanceKey + ".cmd";

    public static void Serve(Func<Command, string> handle, CancellationToken ct)
    {
        new Thread(() =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // One instance at a time; commands are served strictly in turn, and a second
                    // client waits.
                    using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    pipe.WaitForConnectionAsync(ct).GetAwaiter().GetResult();
                    // leaveOpen=true on both, so disposing reader and writer leaves the pipe to
                    // its own using.
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
                    using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true);
                    var line = reader.ReadLine();
                    var response = "";
                    // Empty lines and lines of 8,000,000 characters or more get an empty reply and
                    // are not handled.
                    if (line != null && line.Length > 0 && line.Length < 8_000_000)
                    {
                        try { var cmd = JsonSerializer.Deserialize<Command>(line) ?? new Command(); response = handle(cmd); }
                        catch (Exception ex) { response = "error: " + ex.Message; }
                    }
                    writer.WriteLine(response.ReplaceLineEndings(Sep));
                    writer.Flush();
                    // Waits until the client has read the reply before the pipe is closed.
                    try { pipe.WaitForPipeDrain(); } catch { }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log.Write("Command pipe: " + ex.Message);
                    // Pauses after an error so a pipe that keeps failing does not spin the thread.
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "Handoff commands" }.Start();
    }

    /// <summary>Sends a command to the already-running app. Null when there isn't one.</summary>
    public static string? Ask(Command command, int timeoutMs = 2500)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true);
            writer.WriteLine(JsonSerializer.Serialize(command));
            writer.Flush();
            // A null from ReadLine becomes empty, so a reply of null means only that no app
            // answered.
            return (reader.ReadLine() ?? "").Replace(Sep, Environment.NewLine);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
