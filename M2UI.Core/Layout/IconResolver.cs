namespace M2UI.Core.Layout;

/// <summary>
/// 按钮图标规则统一入口。
/// </summary>
public static partial class IconResolver
{
    /// <summary>btnVoice / btnVoiceJIT 的专用图(只画底盘)。</summary>
    /// <remarks>
    /// Background shared by the voice button in ResolveButton.
    /// </remarks>
    // 語音鍵的狀態圖（共用一張雪碧圖）
    public const string VoiceBg = "pic/console/btn_voice.png";

    /// <summary>btntype='panel' 的全局缩放。</summary>
    // 依 BTNTYPE 縮放（STD 鍵整體縮放顯示）:
    //  0.8533333 基礎
    //  1.0578653 BTNTYPE=PAUSE (STD 最大 slot)
    //  0.6745905 BTNTYPE=WEAPON_CHANGE (STD 最小 slot)
    public const double PanelScale = 0.8533333333333334;

    /// <summary>
    /// Scale of a button by its <c>btntype</c>; 1 for any other type.
    /// </summary>
    public static double ScaleFor(string? btntype) => btntype switch
    {
        "panel" => PanelScale,
        "type1" => 0.549353676520602,
        "type2" => 0.7942130133195538,
        "PAUSE" => 1.05786531,
        "WEAPON_CHANGE" => 0.67459052,
        "SCOPE" => 0.855,
        _ => 1.0
    };

    /// <summary>固定按钮:统一底图 btnbg10 + 按键对应的文字图。</summary>
    /// <remarks>預設配置中 OperatePanel 與 *Panel 兩類非按鍵控制器的圖; close_button and scroll keys have fixed art.</remarks>
    public static IconArt ResolveBtnFixed(string key)
    {
        IconArt? panel = key switch
        {
            "OperatePanel" => new("pic/console/btn_iline.png", null, null, null),
            "DancePanel" => new("pic/console/btn_dance_bg.png", null, null, null),
            "GestureOperatePanel" => new("pic/console/btn_iline.png", null, null, null),
            "close_button"     => new IconArt("pic/console/btn_close.png",
                                               "pic/console/btnicon_close.png", null, null),
            "scroll_button" or "scroll" => new IconArt("pic/moreview/show_01.png",
                                                       "pic/moreview/show_02.png", null, null),
            _ => null,
        };
        if (panel is not null) return panel;
        string? sp = key switch
        {
            "btnMap" => "pic/console/fixedBtn/text_map.png",
            "btnExit" => "pic/console/fixedBtn/text_exit.png",
            "btnMode" => "pic/console/modes/quanti.png",
            "btnPet" => "pic/console/fixedBtn/text_pet.png",
            "btnDiy" => "pic/console/fixedBtn/text_diy.png",
            _ => null,
        };
        return new IconArt("pic/console/fixedBtn/btnbg10.png", sp, null, null);
    }

    /// <summary>
    /// 按 cls/btntype/btnid/key 推导按钮图标路径。
    /// Artwork for an element. <paramref name="magicId"/> is the magic shown by the element, if any.
    /// Returns <c>null</c> for text panels.
    /// </summary>
    public static IconArt? Resolve(string cls, string btntype, string btnid, string key, string? magicId = null)
    {
        string? bg = null, sp = null, sel = null, text = null;

        if (cls == "btnMove")
        {
            switch (btntype)
            {
                case "normal":
                    switch (key)
                    {
                        case "btnChat":
                            bg = "pic/console/btn_chat.png";
                            break;
                        case "btnHide":
                            bg = "pic/console/btn_hide.png";
                            break;
                        // 菜单按钮 = 底盘 iconbg6 + 徽章 widget-icons/
                        case "btnHelper":
                            bg = "pic/console/iconbg6.png";
                            // Menu buttons share the iconbg6 base and highlight; only the badge
                            // varies by key.
                            sp = "pic/console/widget-icons/btnHelper.png";
                            sel = "pic/console/iconbg6s.png";
                            break;
                        case "btnGroup":
                            bg = "pic/console/iconbg6.png";
                            sp = "pic/console/widget-icons/btnGroup.png";
                            sel = "pic/console/iconbg6s.png";
                            break;
                        case "btnAutoRat":
                            bg = "pic/console/iconbg6.png";
                            sp = "pic/console/widget-icons/btnAutoRat.png";
                            sel = "pic/console/iconbg6s.png";
                            break;
                    }
                    break;

                case "base":
                    bg = "pic/console/iconbg6.png";
                    // base buttons reuse the prop-texts folder for their caption, keyed by btnid.
                    sp = $"pic/console/skill_base-icons/{btnid}.png";
                    sel = "pic/console/iconbg6s.png";
                    text = $"pic/console/prop-texts/{btnid}.png";
                    break;

                case "setting":
                    bg = "pic/console/iconbg10.png";
                    sp = $"pic/console/setting-icons/{btnid}.png";
                    sel = "pic/console/iconbg10s.png";
                    break;

                case "skill":
                    bg = "pic/console/iconbg6.png";
                    // Keyed by magicId, not btnid; when magicId is null the path ends in "/.png".
                    sp = $"pic/console/skill-icons/{magicId}.png";
                    sel = "pic/console/iconbg6s.png";
                    break;

                case "panel":
                    bg = "pic/console/iconbg7.png";
                    sp = $"pic/console/panel-icons/{btnid}.png";
                    break;

                case "prop":
                    bg = "pic/console/iconbg9.png";
                    sp = $"pic/console/prop-icons/{btnid}.png";
                    text = $"pic/console/prop-texts/{btnid}.png";
                    break;

                case "cmd":
                    bg = "pic/console/iconbg3.png";
                    sp = $"pic/console/cmd-icons/{btnid}.png";
                    break;

                case "hero":
                    bg = "pic/console/iconbg5.png";
                    sp = $"pic/console/hero-icons/{btnid}.png";
                    sel = "pic/console/iconbg5s.png";
                    break;

                case "custom":
                    // custom draws only its own base image, and its sprite is cleared below.
                    bg = "pic/console/custom.png";
                    break;
            }
        }
        else if (ResolveCls(cls, btntype, btnid, key, magicId) is { } clsArt)
            return clsArt;
        // An all-null art means the CLASS is unknown there too; a null one is a text panel.
        else if (ResolveClass(cls, btntype, btnid) is var classArt && classArt?.HasAny != false)
            return classArt;
        else // btnWidget:底盘 iconbg1 + widget-icons/<key>.png
        {
            // Any cls that neither table knows is handled as a widget, whatever its btntype.
            bg = "pic/console/iconbg1.png";
            sp = $"pic/console/widget-icons/{key}.png";
        }

        // 语音按钮只画专用底图
        if (btntype == "normal" && (key == "btnVoice" || key == "btnVoiceJIT"))
            return new(VoiceBg, null, null, null);

        // prop and custom set a sprite path above, but the returned art never includes it; prop
        // keeps only Bg and Text.
        bool clearedSprite = btntype == "prop" || btntype == "custom";
        return new IconArt(
            Bg: bg,
            Sprite: clearedSprite ? null : sp,
            Select: sel,
            Text: text);
    }
}
