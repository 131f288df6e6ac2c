/*
 * Makes the shell window the main window, gives its canvas default render options and shows it,
 * then treats the first argument not starting with "--" as a
 * scene title and asks the shell to select it, logging the request and the result to standard
 * error.
 */
using System.Windows;

namespace M2UI.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var shell = new Views.ShellWindow();
        MainWindow = shell;
        shell.Canvas.Options = new Rendering.RenderOptions();
        shell.Show();

        var target = e.Args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
        if (!string.IsNullOrEmpty(target))
        {
            Console.Error.WriteLine($"[boot] request: '{target}'");
            var hit = shell.SelectSceneByTitle(target);
            Console.Error.WriteLine($"[boot] SelectSceneByTitle -> {hit}");
        }
    }
}
