/*
 * Hosts the editor's main window. The constructor fills the device list, hooks canvas events to
 * the status, pointer and zoom readouts, and opens the client workspace; if opening fails it stops
 * early and shows the error in the status bar. Picking a scene or device loads that scene from the
 * workspace at the chosen screen height into a new EditSession on the canvas, and the previous
 * scene is kept for back buttons. Canvas navigation either switches scenes or opens an overlay.
 * Write actions go through Run, which shows their result or error, and most of them reload the
 * scene afterwards.
 */
using System.Windows;
using M2UI.App.Services;
using M2UI.Core.Client;
using M2UI.Core.Editing;
using M2UI.Core.Layout;
using M2UI.Core.Render;

namespace M2UI.App.Views;

public partial class ShellWindow
{
    /// <summary>
    /// Null when opening the workspace failed; LoadSelected and Run then return at once, so the
    /// window stays empty but still responds.
    /// </summary>
    private readonly Workspace? _ws;
    /// <summary>
    /// Replaced on each successful load, so a reload after saving starts a fresh edit count over
    /// the newly written text.
    /// </summary>
    private EditSession? _session;
    /// <summary>The scene shown now and the one shown before it, which a back button returns to.</summary>
    private SceneRef? _shown, _before;

    public ShellWindow()
    {
        InitializeComponent();
        foreach (var (name, height) in ScreenMetrics.Devices) DeviceCombo.Items.Add(new DeviceOpt(name, height));
        DeviceCombo.SelectedIndex = 0;
        Canvas.SelectionChanged += ShowSelection;
        // Shows 0 until a scene has loaded, because there is no session before then.
        Canvas.Edited += () => StatusText.Text = $"未保存的修改：{_session?.EditCount ?? 0}";
        // A negative x clears the pointer readout instead of showing coordinates.
        Canvas.MouseEngine += (x, y) => MouseText.Text = x < 0 ? "" : $"x {x:0} · y {y:0}";
        // Shows at most two decimals, so two zoom-ins read 1.44× and a third reads 1.73×.
        Canvas.ZoomChanged += z => ZoomText.Text = $"{z:0.##}×";
        Canvas.NavRequested += OpenNav;
        Canvas.OverlayClosed += () => StatusText.Text = "窗体已关闭";
        ZoomText.Text = "1×";
        try
        {
            // The client folder comes from --client=<folder>, else from the saved tool config.
            var client = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--client=", StringComparison.Ordinal));
            // Without the argument the slice is skipped and Workspace.Open receives null, leaving
            // the choice of folder to it.
            _ws = Workspace.Open(client?["--client=".Length..]);
        }
        catch (Exception ex) { StatusText.Text = ex.Message; return; }
        // _ws is set from here on; the early return above leaves the version, switch and scene
        // lists empty.
        Title = "M2UI · " + _ws.DescribeSources();
        foreach (var v in ClientTunables.KnownVersions) VersionCombo.Items.Add(v);
        VersionCombo.SelectedItem = _ws.PreviewVersion;
        TasksCheck.IsChecked = _ws.ClientSwitches.ShowTasks;
        HeroCheck.IsChecked = _ws.ClientSwitches.ShowHeroBtns;
        BigAttackCheck.IsChecked = _ws.ClientSwitches.BigAttackBtn;
        foreach (var r in _ws.Scenes()) SceneCombo.Items.Add(r);
    }

    /// <summary>
    /// Falls back to the design height while no device is selected.
    /// </summary>
    private ScreenMetrics Metrics => new((DeviceCombo.SelectedItem as DeviceOpt)?.Height ?? ScreenMetrics.Design.Height);

    private void LoadSelected()
    {
        if (_ws is null || SceneCombo.SelectedItem is not SceneRef r) return;
        // History shifts only when the scene changes, so reloading the same scene (after a device
        // change or a save) keeps the back target. For example, showing A and then B leaves
        // _before = A, and reloading B keeps it.
        if (r != _shown) (_before, _shown) = (_shown, r);
        try
        {
            var scene = _ws.LoadScene(r, Metrics);
            _session = new EditSession(scene);
            Canvas.SetScene(scene, _ws.Images, _session);
            StatusText.Text = $"{r.Title}：{scene.Items.Count} 项";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void OnSceneChanged(object sender, RoutedEventArgs e) => LoadSelected();

    private void OnDeviceChanged(object sender, RoutedEventArgs e)
    {
        Canvas.SetDeviceHeight(Metrics.Height);
        LoadSelected();
    }

    /// <summary>
    /// Uses the factor 1.2 both ways, so zooming in and then out returns to the same value: 1 → 1.2
    /// → 1.
    /// </summary>
    private void OnZoomIn(object sender, RoutedEventArgs e) => Canvas.SetUserZoom(Canvas.UserZoom * 1.2);
    private void OnZoomOut(object sender, RoutedEventArgs e) => Canvas.SetUserZoom(Canvas.UserZoom / 1.2);
    private void OnGameMode(object sender, RoutedEventArgs e) => Canvas.SetGameMode(GameModeCheck.IsChecked == true);

    private void ShowSelection(RenderItem? it) => SelText.Text = it is null ? "" :
        $"{it.Name}\n{it.Id}\nx {it.X:0.##} · y {it.Y:0.##}\n{it.Bg}" + (it.Nav is null ? "" : "\n→ " + it.Nav);

    private void OpenNav(RenderItem it)
    {
        // When there is no previous scene, "back" falls through and is resolved like any other nav
        // key.
        if (it.Nav == "back" && _before is { } b) { SelectByKey(b.Title); return; }
        if (_ws?.ResolveNav(it.Nav!) is not { } r) { StatusText.Text = "找不到窗体：" + it.Nav; return; }
        // A flow step switches the shown scene; panels and setting pages open as overlays.
        if (it.Nav!.StartsWith("flow:", StringComparison.Ordinal)) { SelectByKey(r.Title); return; }
        // An overlay loads at the current device metrics but creates no EditSession, so _session
        // still belongs to the shown scene.
        try { Canvas.ShowOverlay(_ws.LoadScene(r, Metrics)); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    /// <summary>Rebuilds the shown scene from what was just written, so edits and preview follow it.</summary>
    private string Reload(string status) { LoadSelected(); return status; }

    private void Run(Func<string> action)
    {
        // Without a workspace nothing runs and the status line is left as it was.
        if (_ws is null) return;
        try { StatusText.Text = action(); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void OnSaveEdits(object sender, RoutedEventArgs e) => Run(() =>
    {
        // With no session this saves nothing and reports 0 modules.
        var texts = _session?.DirtyTexts() ?? [];
        foreach (var (module, text) in texts) _ws!.Store.SaveText(module, text);
        return Reload($"已保存 {texts.Count} 个模块");
    });

    private void OnWriteVersion(object sender, RoutedEventArgs e) => Run(() =>
        Reload("已写入：" + _ws!.WriteVersion((string)VersionCombo.SelectedItem).MirrorPath));

    /// <summary>
    /// A null result from WriteSwitches means no switch changed; the status says so and the scene
    /// is not reloaded.
    /// </summary>
    private void OnWriteSwitches(object sender, RoutedEventArgs e) => Run(() =>
        _ws!.WriteSwitches(new ClientTunables.HudSwitches(TasksCheck.IsChecked == true, HeroCheck.IsChecked == true,
            BigAttackCheck.IsChecked == true)) is { } r ? Reload($"已写入 {r.Changed} 处：{r.Result.MirrorPath}") : "开关未变");

    private void OnReplaceAsset(object sender, RoutedEventArgs e) => Run(() =>
    {
        // Replacing needs the selected item's background path, which is the engine path of the
        // image being swapped.
        if (Canvas.Selected?.Bg is not { } path) return "先选中一个带图的部件";
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "图片|*.png;*.webp;*.jpg;*.jpeg" };
        // A cancelled dialog clears the status line.
        if (dlg.ShowDialog(this) != true) return "";
        var r = _ws!.ReplaceAsset(path, dlg.FileName);
        // Reloads so the new picture shows; the status reports the backup path rather than a
        // reload message.
        LoadSelected();
        return $"已替换 {path}，备份：{r.BackupPath}";
    });

    private void OnSaveConfig(object sender, RoutedEventArgs e) => Run(() =>
    {
        _ws!.SaveConfig();
        return "工具配置已保存";
    });
}
