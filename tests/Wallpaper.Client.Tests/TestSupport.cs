using System.Diagnostics;
using System.Runtime.ExceptionServices;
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

    /// <summary>Runs the built program, as Mono runs an .exe that a process starts.</summary>
    protected static (int ExitCode, string Output, string Error) RunProgram(params string[] args)
    {
        var start = new ProcessStartInfo(typeof(Program).Assembly.Location, string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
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
    /// Runs the body on an STA thread with a Windows Forms message loop, as the tray program's
    /// jobs run, and rethrows what it threw.
    /// </summary>
    protected static void RunOnUiThread(Func<Task> body)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SynchronizationContext.Current!.Post(async _ =>
            {
                try
                {
                    await body();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    Application.ExitThread();
                }
            }, null);
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
