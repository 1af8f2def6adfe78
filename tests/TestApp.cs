using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using MultiTables;
using MultiTables.Stubs;

[assembly: AvaloniaTestApplication(typeof(MultiTables.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
// One app for all tests: the program renders stack images in the background, and that work must
// not outlive a per-test app.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace MultiTables.Tests;

/// <summary>
/// Starts the real App headless. Settings point config, printer output, the printer lookup,
/// xdg-open and the release server at this machine before any service reads them.
/// </summary>
public static class TestApp
{
    public static readonly string Root = Directory.CreateTempSubdirectory("multitables-tests").FullName;
    public static readonly string PrinterDir = Path.Combine(Root, "printed");
    public static readonly string Opened = Path.Combine(Root, "opened.txt");
    public static UpdateServer? Updates;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("MULTITABLES_PRINTER_DIR", PrinterDir);
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        void Script(string name, string body)
        {
            File.WriteAllText(Path.Combine(bin, name), "#!/bin/sh\n" + body);
            File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Script("lpstat", "echo 'printer GoDEX_G500 is idle.  enabled'\necho 'printer Office_Laser is idle.  enabled'\n"
            + "echo 'printer GoDEX_Old disabled since Fri 25 Dec 2026 -'\necho 'printer GoDEX_EZ now printing GoDEX_EZ-7.  enabled'\n");
        // Links the program opens are written to Opened instead of reaching a browser.
        Script("xdg-open", $"echo \"$1\" >> '{Opened}'\n");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        Updates = new UpdateServer("99.0.0");
        Environment.SetEnvironmentVariable("MULTITABLES_GITHUB_API", Updates.BaseUrl);
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .UseReactiveUI();
    }

    /// <summary>Runs the UI dispatcher until the condition holds, failing after ten seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
