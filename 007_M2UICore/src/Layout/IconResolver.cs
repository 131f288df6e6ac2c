namespace M2UI.Core.Layout;

/// <summary>
/// 按钮图标规则统一入口。
/// </summary>
public static partial class IconResolver
{
    /// <summary>btnVoice / btnVoiceJIT 的专用图(只画底盘)。</summary>
    public const string VoiceBg = "pic/console/btn_voice.png";

    /// <summary>btntype='panel' 的全局缩放。</summary>
    public const double PanelScale = 0.8533333333333334;

    public static double ScaleFor(string btntype) => btntype == "panel" ? PanelScale : 1.0;

    /// <summary>固定按钮:统一底图 btnbg10 + 按键对应的文字图。</summary>
    public static IconArt ResolveBtnFixed(string key)
    {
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
    /// </summary>
    public static IconArt Resolve(string cls, string btntype, string btnid, string key, string? magicId = null)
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
        else // btnWidget:底盘 iconbg1 + widget-icons/<key>.png
        {
            // Every cls other than btnMove is handled as a widget, whatever its btntype.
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
