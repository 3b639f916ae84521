using System.IO;
using System.Diagnostics;
using System.Windows;

namespace LormeVel;

internal static class Program
{
    /// <summary>Set by App.RestartForLanguage: the files the restarted program opens again.</summary>
    internal static string[]? RestartFiles;

    [STAThread]
    private static int Main(string[] args)
    {
        L.Initialize(UserPreferences.Load().Language);
        // The running instance has its own current folder, so files travel as full paths.
        args = args.Select(a => a is "" || a.StartsWith("--", StringComparison.Ordinal) ? a : Path.GetFullPath(a)).ToArray();
        bool stop = args is ["--stop-background"];
        using var broker = new InstanceBroker();
        for (int attempt = 0; !broker.Own(0); attempt++)
        {
            bool? answer = broker.Send(args);
            if (answer == true || stop && answer == false) return answer == true ? 0 : 1;
            // A refusal comes from an instance that is ending (or has a full queue); once it is
            // gone this process starts in its place.
            if (answer == false) { if (broker.Own(10_000)) break; return 1; }
            // No answer: the running instance is not listening yet, so the request is sent again.
            if (attempt == 25) return 1;
            Thread.Sleep(200);
        }
        // Without a running instance there is nothing to stop.
        if (stop) return 0;
        var app = new App(broker, args);
        app.InitializeComponent();
        // App ends itself through Shutdown(), so Quick start can keep it alive without a window.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        app.Run();
        CommercialServices.LaunchPendingInstaller();
        if (RestartFiles is { } files)
        {
            // Released first, so the new process becomes the running instance.
            broker.Dispose();
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (var file in files) start.ArgumentList.Add(file);
            Process.Start(start)?.Dispose();
        }
        return 0;
    }
}
