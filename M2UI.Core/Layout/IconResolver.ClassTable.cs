/*
 * Maps a control's CLASS, BTNTYPE, BTNID or key to the picture paths used to draw it, plus a
 * display scale per BTNTYPE. Resolve switches on the class, falling back to the button type, and
 * builds IconArt through small helpers that fix the folder and file pattern. Switch radios get a
 * second lookup by BTNID. Callers get three distinct results: null for text panels, an IconArt
 * with every part null for unknown types, and filled art otherwise.
 */
namespace M2UI.Core.Layout;

public static partial class IconResolver
{
    /// <summary>
    /// The engine's CLASS table, used by Resolve for classes other than btnMove and cls_*.
    /// </summary>
    static IconArt? ResolveClass(string? cls, string? btntype, string? btnid)
    {
        // CLASS takes precedence, so a control with CLASS BUTTON is drawn as a button whatever its
        // BTNTYPE. BTN_SLIDER reached only through BTNTYPE gives empty art, since that arm checks
        // CLASS. BtnFill prefixes btn_ to the base stem, so WEAPON_CHANGE gets
        // pic/console/btn_keycircle_bg.png with pic/console/attributeA1.png on top.
        return (cls ?? btntype) switch
        {
            "IDE_OPERATE_PANEL" => new("pic/console/btn_iline.png", null, null, null),
            "GESTURE_OPERATE_PANEL" => new("pic/console/btn_iline.png", null, null, null),
            "DANCE_OPERATE_PANEL" => new("pic/console/btn_dance_bg.png", null, null, null),
            "SCOPE_PANEL" => new("pic/match/btn_dialogue_back_off - 副本.png", null, null, null),
            "NOFILL_RADIO" => new("pic/match/btn_dialogue_back_off.png", null, null, null),
            // 無底圖的文字面板
            "IDE_TEXT_PANEL" or "TEXT_TOUCH_PANEL" => null,

            "BUTTON" or "N_BUTTON" => Bg("btn_normal") with { Select = "pic/console/btn_press_new.png" },
            "TOGGLE" or "N_TOGGLE" => Bg("btn_toggle_unselected") with { Select = "pic/console/btn_press_new.png" },
            // BTN_SWITCH_RADIO：依 BTNID 取 pic/match 下的開 / 關底座（例 btn_swap_btn_off.png）
            "BTN_SWITCH_RADIO" => ResolveSwitchRadio(btnid) ?? throw new InvalidOperationException(
                $"engine BTN_SWITCH_RADIO BTNID={btnid ?? "<null>"} 查無對應的 engine 資產"),
            "WEAPON_CHANGE" => BtnFill("keycircle_bg", "attributeA1"),
            "WEAPON_SHOOT" => BtnFill("keycircle_bg", "keycenter_bg"),
            "WEAPON_PANEL" => BtnFill("keycenter_bg", "motionA2"),
            "BTN_MOUSE_DEF_FIX" => BtnFill("keycircle_bg", "keycenter_bg"),
            "RAINBOW" => BtnFill("rainbow_bg", "crosslineC2"),
            // 只有 CLASS 為 BTN_SLIDER 的才有底圖
            "BTN_SLIDER" => cls == "BTN_SLIDER" ? Bg("btn_slide") : new(null, null, null, null),
            "BTN_ANALOG_STICK" => new("pic/console/slidePad_bg.png", null, null, null),
            "BTN_NAME_PLATE" => new("pic/console/btn_normal_circle.png", null, null, null),

            _ => new(
                Bg: null,
                Sprite: null,
                Select: null,
                Text: null),
        };
    }

    /// <summary>
    /// A null BTNID gets a default set; any other unlisted id returns null, which makes Resolve
    /// throw. Three-argument calls fill off, onNormal and onSelect and leave Text empty: lampLight,
    /// lampAuto, LightOperation gives Bg pic/match/lampLight.png, Sprite pic/match/lampAuto.png and
    /// Select pic/match/LightOperation.png.
    /// </summary>
    static IconArt? ResolveSwitchRadio(string? btnid) => btnid switch
    {
        var _ when btnid is null => RadioArt("lampLight", "lampAuto", "LightOperation"),
        "STYLE7_LIGHT" => RadioArt("lampLight", "lampBright", "Active_TFX_Lighting_MagicUI_XML"),
        "light1" => RadioArt("lampLowmode", "lampLowmode_2", "IDEButtonRadio23_xml"),
        "clean" => RadioArt("btn_swap_btn_off", null, "btn_swap_btn_select", "IdeFiring23_xml"),
        "8RG" => RadioArt("btn_lamp_off", "btn_lamp_on", "btn_lamp_select", "IDEButtonRadio23_lmp"),
        "Mess" => RadioArt("faketex_bg", null, "btn_dialogue_back_on", "GuideRadioBtn"),
        "Anotherover" => RadioArt("btn_setBtn_off_normal", null, "btn_setBtn_on", "RadioBtn"),
        "detach" => RadioArt("drop_fire_btn", null, "drop_fire_btn_select", "IDEButtonDefine"),
        "Trilateral" => RadioArt("btn_bwz3", null, "btn_bwz3_select", "RightShoot"),
        "PubgNo" => RadioArt("btn_dialogue_back_off", null, "btn_dialogue_back_on", "NoFillBtn"),
        "btnaim3" => RadioArt("btn_setBtn_off", null, "btn_setBtn_on", "RectangleRadio"),
        "ButtonLocation1" => RadioArt("btn_lamp_off", null, "btn_lamp_on", "ButtonLocation8-White"),
        "Stateswitch" => RadioArt("up", "down", "game_magic_dpad"),
        _ => null,
    };

    /// <summary>
    /// Arguments are positional: off is the base, onNormal the optional sprite and onSelect the
    /// selected image. scene, when given, becomes Text with _prefix appended, as in
    /// RadioBtn_prefix.
    /// </summary>
    static IconArt RadioArt(string off, string? onNormal, string onSelect, string? scene = null) => new(
        Bg: Img(off),
        Sprite: onNormal is null ? null : Img(onNormal),
        Select: Img(onSelect),
        Text: scene is not null ? $"{scene}_prefix" : null);

    /// <summary>
    /// Uses the console folder with btn_press as the selected image. BUTTON and TOGGLE replace it
    /// with btn_press_new through a with expression.
    /// </summary>
    static IconArt Bg(string stem) => new(
        Bg: $"pic/console/{stem}.png", Sprite: null, Select: "pic/console/btn_press.png", Text: null);

    /// 底圖 + 徽記兩層
    static IconArt BtnFill(string bgStem, string sprite) => new(
        Bg: $"pic/console/btn_{bgStem}.png", Sprite: $"pic/console/{sprite}.png", Select: "pic/console/btn_press.png", Text: null);

    /// <summary>pic/match 下的 engine 資產路徑</summary>
    static string Img(string stem) => $"pic/match/{stem}.png";
}
