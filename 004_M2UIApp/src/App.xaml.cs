/*
 * Starts the editor by making the shell window the main window, giving its canvas default render
 * options, then showing it.
 */
using System.Windows;

namespace M2UI.App;

/// <summary>
/// M2UI 应用入口。
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        MainWindow = new Views.ShellWindow();
        var shell = (Views.ShellWindow)MainWindow;
        shell.Canvas.Options = new Rendering.RenderOptions();
        shell.Show();
    }
}
