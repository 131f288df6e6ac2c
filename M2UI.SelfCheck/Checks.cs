/*
 * Self-check that builds a throwaway client folder in the temp directory, runs all the checks
 * against it in one pass, and deletes it even if a step throws. MakeClient copies the hand-made
 * mir2.* modules into res/mir2.zip and a loose mirror folder, and writes rs.zip as a pack holding
 * two images and the main setting. Jobs then follows the app's path: open the folder, index
 * modules, read assets and the main setting, parse Lua, build scenes, edit and save, rewrite
 * tunables, and patch the pack. Later steps read what earlier ones wrote, so the order matters.
 */
using System.IO.Compression;
using System.Text;
using M2UI.Core.Client;
using M2UI.Core.Editing;
using M2UI.Core.Layout;
using M2UI.Core.Lua;
using M2UI.Core.Packs;
using M2UI.Core.Render;
using M2UI.Core.Scene;

internal partial class Program
{
    /// <summary>
    /// Used as the index key and also as the mirror file name, which the first check compares
    /// against.
    /// </summary>
    const string Hud = "mir2.scenes.main.console.widget._def";
    /// <summary>
    /// Hand-made fixtures next to the binary: files named mir2.* become modules, and setting.json
    /// becomes the main setting entry.
    /// </summary>
    static readonly string Data = Path.Combine(AppContext.BaseDirectory, "testdata", "client");

    static partial void Checks()
    {
        // A fresh GUID name keeps runs apart; the finally deletes the folder even when a check
        // throws.
        var root = Path.Combine(Path.GetTempPath(), "m2ui-selfcheck-" + Guid.NewGuid().ToString("N"));
        try { MakeClient(root); Jobs(root); }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>Lays the hand-made modules out as a client: res/mir2.zip, its mirror folder, and rs.zip with images.</summary>
    static void MakeClient(string root)
    {
        var res = Directory.CreateDirectory(Path.Combine(root, "res")).FullName;
        var mirror = Directory.CreateDirectory(Path.Combine(res, "mir2")).FullName;
        // Each module goes both into the zip and, as a loose copy, into the mirror folder, so the
        // index should report mir2.zip as winning and point at the mirror file.
        using (var zip = ZipFile.Open(Path.Combine(res, "mir2.zip"), ZipArchiveMode.Create))
            foreach (var f in Directory.GetFiles(Data, "mir2.*"))
            {
                zip.CreateEntryFromFile(f, Path.GetFileName(f));
                File.Copy(f, Path.Combine(mirror, Path.GetFileName(f)));
            }
        // Three entries: two images with declared sizes, and the main setting JSON with size 0×0.
        // The asset check expects Count == 3, and TexSize later treats the 0 width as "no size".
        WritePack(Path.Combine(res, "rs.zip"), [
            ("pic/bzmir/newui/hp/bg.png", Png(40, 30), 40, 30),
            ("pic/console/btn_chat.png", Png(64, 64), 64, 64),
            (MainSetting.EnginePath, File.ReadAllBytes(Path.Combine(Data, "setting.json")), 0, 0)]);
    }

    /// <summary>Pack layout: magic, TOC offset, payloads, then count and one record per entry.</summary>
    static void WritePack(string path, (string Name, byte[] Data, short W, short H)[] entries)
    {
        var fs = File.Create(path);
        fs.Write("www.sdo.com\0"u8);
        // Reserves the TOC offset right after the 12-byte magic; it is patched once the payloads
        // are written and the TOC position is known.
        WriteUInt32(0, fs);
        var offsets = new List<uint>();
        // Payloads are written back to back, and each one's start offset is recorded for its TOC
        // record.
        foreach (var e in entries) { offsets.Add((uint)fs.Position); fs.Write(e.Data); }
        var toc = (uint)fs.Position;
        WriteUInt32((uint)entries.Length, fs);
        // Each record is the name's byte length and UTF-8 bytes, data length, offset, four 16-bit
        // values (two zeros, then W and H) and one zero byte. For example,
        // "pic/console/btn_chat.png" gives 4+24+4+4+8+1 = 45 bytes.
        for (var i = 0; i < entries.Length; i++)
        {
            var name = Encoding.UTF8.GetBytes(entries[i].Name);
            WriteUInt32((uint)name.Length, fs); fs.Write(name);
            WriteUInt32((uint)entries[i].Data.Length, fs); WriteUInt32(offsets[i], fs);
            WriteInt16(0, fs); WriteInt16(0, fs); WriteInt16(entries[i].W, fs); WriteInt16(entries[i].H, fs);
            fs.WriteByte(0);
        }
        // Goes back to offset 12 to fill in where the TOC starts.
        fs.Position = 12; WriteUInt32(toc, fs);
        fs.Dispose();
    }

    /// <summary>A PNG signature, header chunk and end chunk; enough for sniffing, not for decoding.</summary>
    static byte[] Png(int w, int h)
    {
        var b = new List<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, .. "IHDR"u8.ToArray()]);
        // Width and height each take the low two bytes of a four-byte field, so Png(40, 30) stores
        // 0,0,0,40 and 0,0,0,30, and sizes above 65535 would lose their high bits.
        b.AddRange([0, 0, (byte)(w >> 8), (byte)w, 0, 0, (byte)(h >> 8), (byte)h, 8, 6, 0, 0, 0, 0, 0, 0, 0]);
        b.AddRange([0, 0, 0, 0, .. "IEND"u8.ToArray(), 0xAE, 0x42, 0x60, 0x82]);
        return b.ToArray();
    }

    static void Jobs(string root)
    {
        // All scenes below are built for a 640-pixel-tall screen; expected coordinates such as hp
        // at (480, 80) hold for this height.
        var m = new ScreenMetrics(640);

        Console.WriteLine("Open the client folder");
        var paths = ClientPaths.ResolveFlexible(root);
        // The store reads and writes modules through this index, so saved text is what later
        // ReadText calls return.
        var index = new LuaModuleIndex(paths);
        var store = new LuaModuleStore(paths, index);
        var hudInfo = index.Resolve(Hud);
        Check("index finds the HUD module in mir2.zip with its mirror file", hudInfo?.WinningPack == "mir2.zip"
            && hudInfo.MirrorPath == Path.Combine(paths.MirrorDir("mir2.zip"), Hud), hudInfo?.ToString());
        using var assets = AssetCatalog.Open(paths);
        var info = assets.Info("pic/bzmir/newui/hp/bg.png");
        Check("asset catalog reads an image's size and format", assets.Count == 3 && info is { Width: 40, Height: 30, Format: ImageFormat.Png },
            info?.ToString());
        // The read result is not checked; Parse below would fail on a missing entry.
        assets.TryRead(MainSetting.EnginePath, out var json, out _);
        var main = MainSetting.Parse(json);
        // Positions for a 960×640 screen; the fixture has two panels, with btnChat first.
        var pos = main.Positions(new MainSetting.ScreenSize(960, 640)).ToList();
        Check("main setting reads its panels and positions", main.HasPanels && pos.Count == 2 && pos[0].TypeName == "btnChat",
            string.Join(" ", pos));
        var refused = false;
        // Only NotSupportedException counts as a refusal, and its message must name the missing
        // field; any other exception aborts the whole run.
        try { MainSetting.Parse("""{ "world": { "startPos_x": 1, "space_x": 2 } }"""u8.ToArray()); }
        catch (NotSupportedException ex) { refused = ex.Message.Contains("startPos_y"); }
        Check("main setting refuses a world without startPos_y", refused);

        Console.WriteLine("Parse Lua");
        var hudText = store.ReadText(Hud);
        var doc = WidgetDefDocument.Parse(hudText);
        Check("widget def reads config, default and guarded append", doc.Config.Count == 6 && doc.Default.Count == 5
            && doc.ConditionalAppends.Single().Guard?.Kind == GuardKind.Tasks && doc.ConfigByKey["btnBag"].BtnId == "bag8",
            $"{doc.Config.Count} {doc.Default.Count} {doc.ConditionalAppends.Count}");
        // An expression on a runtime value such as display.width evaluates to NaN, which the scene
        // builders treat as unpositioned.
        Check("an expression on the screen width evaluates", Near(doc.ConfigByKey["btnMap"].FixedX!.Value.Eval(m), 900)
            && double.IsNaN(LuaExpr.Parse("10 + display.width").Eval(m)));
        var malformed = false;
        try { LuaTableReader.ReadLocalTable("local t = { [1 = 2 }", "t"); }
        catch (FormatException) { malformed = true; }
        Check("reader reports an unclosed bracket", malformed);

        Console.WriteLine("Build scenes");
        var bzUi = store.ReadText("mir2.bzUIConfig");
        // TexSize returns null for a missing entry or one with zero width, so the setting JSON
        // entry has no texture size.
        var art = new CompositeArtContext
        {
            TexSize = p => assets.Entries.TryGetValue(p, out var e) && e.Width > 0 ? (e.Width, e.Height) : null,
            BzUIConfigText = bzUi,
        };
        // The switches read here turn the task append off; the next HUD build flips ShowTasks with
        // a `with` copy to check the opposite case.
        var sw = ClientTunables.ReadSwitches(store.ReadText("mir2.bzconfig"));
        var hud = HudSceneBuilder.Build(doc, m, HudFlags.Of("176", sw), main, art);
        var hp = hud.Items.Single(i => i.Id == "default:hp");
        var bag = hud.Items.Single(i => i.Id == "default:btnBag");
        // Grid slot "1-2" converted to pixels is where btnBag must land, since its place comes
        // from the button grid.
        var grid = BtnGrid.ToPixel("1-2")!.Value;
        var close = hud.Items.Single(i => i.Id == "default:close_button");
        Check("HUD places items from expressions and the button grid, fixed buttons with their art", Near(hp.X, 480) && Near(hp.Y, 80)
            && close.Bg == "pic/console/btn_close.png" && hud.Items.Single(i => i.Id == "default:btnMap").Bg == "pic/console/fixedBtn/btnbg10.png"
            && Near(bag.X, grid.X) && Near(bag.Y, grid.Y) && bag.Nav == "panel:bag8", $"{hp.X},{hp.Y} {bag.X},{bag.Y} {bag.Nav}");
        // The hp background and bag button art are both expected 4 pixels right of hp's x of 480.
        Check("HUD leaves out the append its switch turns off, adds panel items and hp art",
            hud.Items.All(i => i.Id != "append:task") && hud.Items.Count(i => i.Source == "panelset") == 2
            && hud.Items.Any(i => i.Id == "hudcfg:hpbg" && Near(i.X, 480 + 4))
            && hud.Items.Any(i => i.Id == "hudcfg:btn:bag" && Near(i.X, 480 + 4)));
        var hudOn = HudSceneBuilder.Build(doc, m, HudFlags.Of("176", sw with { ShowTasks = true }), main, art);
        Check("HUD shows the append when its switch is on", hudOn.Items.Any(i => i.Id == "append:task"));
        // Engine-style layout: the if and else both append "aim", and only the (1, 2) branch is
        // expected, giving 3 items. "gone" goes to PC_CONFIG and must not appear. X = ScreenW/2 -
        // 360 must come out at 120.
        var engine = WidgetDefDocument.Parse("""
            local WIDGET_CONFIG = { { KEY = "jump", CLASS = "BUTTON", ID = 3 } }
            local DEFAULT_CONFIG = { { KEY = "jump", X = ScreenW/2 - 360, Y = 40 }, { KEY = "slot", BTNPOS = "1_1" } }
            if MODE == 'pc' then DEFAULT_CONFIG[#DEFAULT_CONFIG + 1] = { KEY = "aim", X = 1, Y = 2 }
            else DEFAULT_CONFIG[#DEFAULT_CONFIG + 1] = { KEY = "aim", X = 5, Y = 6 } end
            if x == nil then PC_CONFIG[#PC_CONFIG + 1] = { KEY = "gone", X = 7, Y = 8 } end
            """);
        var engineHud = HudSceneBuilder.Build(engine, m, HudFlags.Of("176", sw));
        var slot = engineHud.Items.Single(i => i.Btnpos == "1_1");
        // Coordinates are read before the move so the check sees the slot as parsed. After moving
        // to (100, 100), the patched text must name slot "7_2" instead of holding coordinates.
        var (slotX, slotY) = (slot.X, slot.Y);
        var engineEdit = new EditSession(engineHud);
        engineEdit.MoveTo(slot, 100, 100);
        Check("HUD reads the engine layout: upper-case tables and fields, ScreenW bases, row_col slots, appends by their guard's form",
            engine.ConfigByKey.GetValueOrDefault("jump") is { Class: "BUTTON", Id: 3 } && engineHud.Items.Count == 3
            && Near(slotX, 19.63) && Near(slotY, 467.63) && engineEdit.PatchedText().Contains("BTNPOS = \"7_2\"")
            && engineHud.Items.Any(i => Near(i.X, 120) && Near(i.Y, 40)) && engineHud.Items.Any(i => Near(i.X, 1) && Near(i.Y, 2)),
            string.Join(" ", engineHud.Items.Select(i => $"{i.Id}@{i.X},{i.Y}")));
        // Title-case layout whose appends are expected to parse as Simple, None and Unconditional
        // guards. This gives 4 items: the guarded one at x 30 is locked, and the loop one at x 50
        // stays editable.
        var titled = WidgetDefDocument.Parse("""
            Config = { { key = "ok", class = "btnMove", btntype = "normal" } }
            Default = { { key = "ok", x = 10, y = 20 } }
            if config.mode == 1 then Default[#Default + 1] = { key = "pc", x = 30, y = 40 } elseif config.mode == 2 then end
            Default[#Default + 1] = { key = "last", x = 70, y = 80 }
            for i = 1, 2 do Default[#Default + 2] = { key = "loop", x = 50, y = 60 } end
            """);
        var titledHud = HudSceneBuilder.Build(titled, m, HudFlags.Of("176", sw));
        Check("HUD reads the title-case layout: a simple guard is shown read-only, a loop append runs",
            titled.ConditionalAppends.Select(a => a.Guard?.Kind).SequenceEqual([GuardKind.Simple, GuardKind.None, GuardKind.Unconditional])
            && titledHud.Items.Count == 4 && titledHud.Items.Single(i => Near(i.X, 30)).Locked
            && !titledHud.Items.Single(i => Near(i.X, 50)).Locked,
            string.Join(" ", titledHud.Items.Select(i => $"{i.Id}@{i.X},{i.Y}")));
        // Login area built from the bzUIConfig text; its return button must sit at y 600 and link
        // to the login flow.
        var login = LoginAreaBuilder.Build(bzUi, m);
        var ret = login.Items.Single(i => i.Id == "cfg:返回按钮");
        Check("login area reads positions and links buttons", Near(ret.Y, 600) && ret.Nav == "flow:login", $"{ret.X},{ret.Y}");
        var skills = JobSkillsScene.Build(store.ReadText("mir2.settingConfig"), 0, m);
        Check("job skills take only the chosen job's table", skills.Items.Count == 2, skills.Items.Count.ToString());
        var bagText = store.ReadText("mir2.scenes.main.panel.bag8");
        // The bag fixture has 4 nodes. Job 0 with no function filter keeps 3, job 1 restricted to
        // "init" keeps 3, and the pages are init (3) and page2 (1).
        Check("site extractor finds every node", PosSiteExtractor.Extract(bagText).Count == 4);
        var bag0 = SceneSceneBuilder.Build(bagText, "mir2.scenes.main.panel.bag8", "bag", true, m, null, 0);
        var bag1 = SceneSceneBuilder.Build(bagText, "mir2.scenes.main.panel.bag8", "bag", true, m, "init", 1);
        var pages = SettingScenes.Pages(bagText);
        Check("scene builder drops other jobs' nodes and keeps one function; pages are functions; a panel's background is its bg node",
            bag0.Items.Count == 3 && bag1.Items.Count == 3 && bag0.Items.Any(i => Near(i.X, 480) && Near(i.Y, 10))
            && bag0.Background == "pic/panel/bag/bg.png"
            && pages.SequenceEqual([("init", 3), ("page2", 1)]), $"{bag0.Items.Count} {bag1.Items.Count} {string.Join(",", pages)}");
        // Two bare buttons at (1, 2) and (3, 4); Annotate is expected to send the close image to
        // "back" and the other to "flow:areas".
        var loginScene = SceneSceneBuilder.Build("an.newBtn(\"pic/login/close.png\"):pos(1, 2)\nan.newBtn(\"pic/login/go.png\"):pos(3, 4)",
            GameFlow.LoginModule, "login", false, m, null, 0);
        GameFlow.Annotate(loginScene);
        Check("game flow links close to back and other buttons on", loginScene.Items[0].Nav == "back"
            && loginScene.Items[1].Nav == "flow:areas", string.Join(",", loginScene.Items.Select(i => i.Nav)));

        Console.WriteLine("Edit and save");
        var chat = hud.Items.Single(i => i.Id == "default:btnChat");
        var session = new EditSession(hud);
        // Moves only x to 130 and keeps y, so the reread y must stay 590.
        session.MoveTo(chat, 130, chat.Y);
        var saved = store.SaveText(Hud, session.PatchedText());
        // The backup holds the bytes before the save and the mirror file holds the bytes after it,
        // for the byte-level check below.
        var before = File.ReadAllBytes(saved.BackupPath);
        var after = File.ReadAllBytes(saved.MirrorPath);
        var reread = WidgetDefDocument.Parse(store.ReadText(Hud)).Default.Single(e => e.Key == "btnChat");
        // Byte offset of the x value's start in the original text; every byte before it must be
        // unchanged after saving.
        var at = Encoding.UTF8.GetByteCount(hudText[..reread.XSpan!.Start]);
        Check("a moved item is written back and read again", reread.X?.Eval(m) == 130 && reread.Y?.Eval(m) == 590,
            reread.Raw.Field("x")?.ValRaw);
        var label = bag0.Items.Single(i => i.Name == "背包");
        var bagSession = new EditSession(bag0);
        // Moves the label to (170, 430); rebuilding from the stored text must find it there,
        // because a scene node's written number is its position.
        bagSession.MoveTo(label, 170, 430);
        store.SaveText("mir2.scenes.main.panel.bag8", bagSession.PatchedText());
        var labelBack = SceneSceneBuilder.Build(store.ReadText("mir2.scenes.main.panel.bag8"), "mir2.scenes.main.panel.bag8",
            "bag", true, m, null, 0).Items.Single(i => i.Name == "背包");
        Check("a moved scene node is written and read again at its new place", Near(labelBack.X, 170) && Near(labelBack.Y, 430),
            $"{labelBack.X},{labelBack.Y}");
        // Equal lengths mean the new x text has the same byte length as the old one. The CRLF
        // counts must match across the backup, the saved file and the text as read.
        Check("untouched bytes and CRLF line ends stay", CrLfCount(after) == CrLfCount(before) && CrLfCount(hudText) == CrLfCount(before)
            && before.AsSpan(0, at).SequenceEqual(after.AsSpan(0, at)) && before.Length == after.Length,
            $"{CrLfCount(after)} {CrLfCount(before)} {CrLfCount(hudText)} {before.Length} {after.Length}");

        Console.WriteLine("Tunables");
        var init = store.ReadText("mir2.def.init");
        // Writing version 185 must keep the text length, and reading it back must give "185". The
        // second call checks the marker form on a line without def.gameVersionType.
        var v185 = ClientTunables.WriteVersion(init, "185");
        var marker = ClientTunables.WriteVersion("local v = 9 menos lado *940", "4760");
        Check("version is written and read back, as def.gameVersionType or as markers", ClientTunables.ReadVersion(v185) == "185"
            && v185.Length == init.Length && ClientTunables.ReadVersion(marker) == "4760", marker);
        var badVersion = false;
        // Only ArgumentException counts as refusing an unknown version.
        try { ClientTunables.WriteVersion(init, "999"); } catch (ArgumentException) { badVersion = true; }
        Check("an unknown version is refused", badVersion);
        var bz = store.ReadText("mir2.bzconfig");
        var same = ClientTunables.WriteSwitches(bz, sw);
        // Flips two switches, so exactly 2 changes are expected. The read-back (true, false,
        // false) also shows that BigAttackBtn was false in the fixture.
        var flip = ClientTunables.WriteSwitches(bz, sw with { ShowTasks = true, ShowHeroBtns = false });
        Check("writing the same switches changes nothing", same.Changed == 0 && same.Text == bz);
        Check("changed switches are written and read back", flip.Changed == 2
            && ClientTunables.ReadSwitches(flip.Text) == new ClientTunables.HudSwitches(true, false, false));
        // Switches written as "1 and 1 or 0" read as true and "0 and 1 or 0" as false, giving
        // (true, false, true). Writing (false, true, true) changes the tasks and hero lines only,
        // so 2 changes are expected.
        var objects = "tasks_show = 1 and 1 or 0\nhero_show = 0 and 1 or 0\nbig_show = 1 and 1 or 0";
        var objectsOut = ClientTunables.WriteSwitches(objects, new ClientTunables.HudSwitches(false, true, true));
        Check("and 1 or 0 switches are read, also by flag name, and written back", ClientTunables.ReadSwitches(objects)
            == new ClientTunables.HudSwitches(true, false, true) && ClientTunables.ReadFlag(objects, "is_attack") == true
            && objectsOut.Changed == 2 && ClientTunables.ReadSwitches(objectsOut.Text) == new ClientTunables.HudSwitches(false, true, true),
            objectsOut.Text);

        Console.WriteLine("Packs");
        // Released before ReplaceEntry rewrites the pack file that the catalog reads from.
        assets.Dispose();
        var newPng = Png(64, 64);
        // Changing one byte keeps the new image the same length as the packed one, so the
        // replacement is expected in place with NewLength equal to OldLength.
        newPng[^5] = 1;
        var replaced = YcPackWriter.ReplaceEntry(paths.PackFile, paths.BackupDir, "pic/console/btn_chat.png", newPng);
        using var pack = YcPack.Open(paths.PackFile);
        // The backup is itself a pack and must still hold the original image bytes.
        using var old = YcPack.Open(replaced.BackupPath);
        Check("replace keeps a backup and the entry reads the new bytes", pack.TryRead("pic/console/btn_chat.png", out var now)
            && now.SequenceEqual(newPng) && old.TryRead("pic/console/btn_chat.png", out var was) && was.SequenceEqual(Png(64, 64))
            && replaced.NewLength == replaced.OldLength);
        Check("audit finds the pack healthy", pack.Audit().Healthy, pack.Audit().ToString());
        // Replaces the main setting with 600 zero bytes, which no longer fit in place; the pack
        // length is expected to grow by the full 600.
        var big = YcPackWriter.ReplaceEntry(paths.PackFile, paths.BackupDir, MainSetting.EnginePath, new byte[600]);
        using var grown = YcPack.Open(paths.PackFile);
        // An entry that no longer fits is appended after the TOC, which leaves the pack healthy.
        Check("a larger entry is appended, still reads, and the audit finds the pack healthy", big.NewLength == big.OldLength + 600
            && grown.TryRead(MainSetting.EnginePath, out var z) && z.Length == 600 && grown.Audit().Healthy,
            $"{big.OldLength} {big.NewLength} {grown.Audit()}");
    }
}
