using System.Diagnostics;
using Wallpaper.Client;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Wallpaper.Client.Tests;

/// <summary>A fresh data directory for each test, since the client keeps its paths in static state.</summary>
public abstract class ClientTestBase : IDisposable
{
    protected ClientTestBase()
    {
        AppData = Path.Combine(Path.GetTempPath(), "wallpaper-tests", Guid.NewGuid().ToString("N"));
        ClientPaths.ConfigureAppDataRoot(AppData);
        Directory.CreateDirectory(AppData);
    }

    protected string AppData { get; }

    public virtual void Dispose()
    {
        ClientPaths.ConfigureAppDataRoot(null);
    }

    /// <summary>The built program beside the tests, not the shadow copy that xunit loads.</summary>
    protected static string ProgramPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyvoFen.exe");

    /// <summary>Runs the built program, as Mono runs an .exe that a process starts.</summary>
    protected static (int ExitCode, string Output, string Error) RunProgram(params string[] args) =>
        RunProgramAt(ProgramPath, args);

    protected static (int ExitCode, string Output, string Error) RunProgramAt(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program, string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60000), "the program did not exit");
        return (process.ExitCode, output.Result, error);
    }

    /// <summary>
    /// One STA thread with a Windows Forms message loop for the whole run, as the tray program has
    /// one UI thread; Mono's Windows Forms does not take a new UI thread for each test.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiThread = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        })
        {
            IsBackground = true,
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>Runs the body on the UI thread, as the tray program's jobs run, and rethrows what it threw.</summary>
    protected static void RunOnUiThread(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        done.Task.GetAwaiter().GetResult();
    }
}
