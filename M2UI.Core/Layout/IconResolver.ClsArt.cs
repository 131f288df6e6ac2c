/*
 * Chooses the image paths for a widget from its class, button type, button id and key, building
 * most paths by splicing btntype or btnid into fixed patterns. Resolve dispatches on cls first.
 * cls_button goes on to ResolveButton by btnid, any cls starting with cls_radio goes to
 * ResolveRadio, and two magic keys defer to CatalogIcons. ResolveBtnFixed looks only at the key
 * and ScaleFor only at the btntype. A null result means no artwork matched that combination.
 */
namespace M2UI.Core.Layout;

/// <summary>
/// Artwork (<see cref="IconArt"/>) for widgets: buttons, chat channels, radio buttons and magic icons,
/// chosen by <c>cls</c>, <c>btntype</c>, <c>btnid</c> and the element key.
/// </summary>
public static partial class IconResolver
{
    /// <summary>
    /// Artwork for <c>cls_*</c> elements and the magic keys; <c>null</c> when nothing matches.
    /// </summary>
    private static IconArt? ResolveCls (string cls, string btntype, string btnid, string key, string? magicId)
    {
        // Class names are compared exactly and with case; any cls not listed falls to the default
        // branch.
        switch (cls)
        {
            // btnid goes into the text image name, so btnid "3" gives "pic/console/chat_3.dds";
            // rectc101 shares this art with cls_channel01.
            case "cls_channel01" or "rectc101":
                return new IconArt("pic/console/chatbtn.png", null,
                                   "pic/console/chatbtn_hover.png", "pic/console/chat_" + btnid + ".dds");
            case "cls_channel02":
                return new IconArt("pic/console/chatactive.png", null, null,
                                   "pic/console/chat_" + btnid + ".dds");

            case "cls_chat03":                               // btn_send
                return new IconArt("pic/console/btn_send.png",
                                   "pic/console/btn_sendicon.png", null, null);
            case "cls_chat04" or "cls_chatblock":            // btn_func
                return new IconArt("pic/console/btn_func.png",
                                   "pic/console/btn_funcicon.png", null, null);
            // Three classes share one background, and btntype picks the icon, so btntype "2" gives
            // "pic/console/btnicon_chataddbutton_02.png".
            case "cls_chat":                                 // btn_chataddbutton*
            case "cls_chatdisplay":
            case "cls_chatdisplay01":
                return new IconArt("pic/console/btn_chataddbutton_01.png",
                                   "pic/console/btnicon_chataddbutton_0" + btntype + ".png", null, null);
            case "cls_chatwhisper":                          // btn_whisperonof*
                return new IconArt("pic/console/btn_whisperonof_01.png",
                                   "pic/console/btnicon_whisperonof_01_0" + btntype + ".png", null, null);
            // btntype feeds both the icon and the selection image.
            case "cls_chatmore":                             // btn_moreview*
                return new IconArt("pic/console/btn_moreview_01.png",
                                   "pic/console/btnicon_moreview_0" + btntype + ".png",
                                   "pic/console/btn_moreview_02_0" + btntype + ".png", null);
            case "cls_chatmoveview":                         // scroll buttons
                // Key rightchatview takes the _01 background and plain icon, and any other key
                // takes the _02 pair; in both cases btntype "1" gives a .png background and any
                // other value gives .dds.
                if (key == "rightchatview")
                    return new IconArt(
                        "pic/console/btn_chatmoveview_01_0" + btntype + ((btntype == "1") ? ".png" : ".dds"),
                        "pic/console/btnicon_chatmoveview_0" + btntype + ".png", null, null);
                return new IconArt(
                    "pic/console/btn_chatmoveview_02_0" + btntype + ((btntype == "1") ? ".png" : ".dds"),
                    "pic/console/btnicon_chatmoveview_02_0" + btntype + ".png", null, null);
            case "cls_chatblockview":
                return new IconArt("pic/console/btn_mini_0" + btntype + ".png",
                                   "pic/console/icon_mini_0" + btntype + ".png", null, null);

            case "cls_button":                               // by btnid/btntype
                return ResolveButton(btnid, btntype);

            default:
                // The prefix test runs only after every exact class name has failed, so any cls
                // beginning with cls_radio reaches ResolveRadio with just its btntype; magic_order
                // then yields null whatever btnid and magicId are, since MagicOrderCommand returns null.
                if (cls.StartsWith("cls_radio"))
                    return ResolveRadio(btntype);
                // magic icons come from the catalog
                if (key == "magic_order")
                    return MagicOrderCommand(btnid, magicId) is { } com ? CatalogIcons.Resolve("command", com) : null;
                // magic_activateon needs magicId; without it the result is null, otherwise the id
                // itself is passed with "magic" to CatalogIcons.Resolve.
                if (key == "magic_activateon")
                    return magicId is { } sl ? CatalogIcons.Resolve("magic", sl) : null;
                // Any other cls or key yields no artwork.
                return null;
        }
    }

    /// <summary>Artwork of <c>cls_button</c> buttons by <c>btnid</c>/<c>btntype</c>.</summary>
    private static IconArt? ResolveButton (string btnid, string btntype)
    {
        // btnid is matched exactly first; the default branch then tries the close and magic
        // prefixes.
        switch (btnid)
        {
            case "nameup":
                return new IconArt("pic/console/btn_nameup_01.png",
                                   "pic/console/btnicon_nameup_0" + btntype + ".png", null, null);
            case "namedown":
                return new IconArt("pic/console/btn_namedown_01.png",
                                   "pic/console/btnicon_namedown_0" + btntype + ".png", null, null);

            // +/– zoom
            case "enlarge":
                // enlarge and reduce differ only in _02 versus _01, with btntype in both paths;
                // reduce with "2" gives "pic/console/btn_plus_01_02.png".
                return new IconArt("pic/console/btn_plus_02_0" + btntype + ".png",
                                   "pic/console/btnicon_plus_02_0" + btntype + ".png", null, null);
            case "reduce":
                return new IconArt("pic/console/btn_plus_01_0" + btntype + ".png",
                                   "pic/console/btnicon_plus_01_0" + btntype + ".png", null, null);

            // Both turn buttons share the background; turnleft takes a .png icon and turnright a
            // .dds icon.
            case "turnleft":
            case "turnright":
                return new IconArt("pic/console/btn_arrow_01.png",
                                   "pic/console/btnicon_arrow_0" + btntype +
                                   (btnid == "turnleft" ? ".png" : ".dds"),
                                   null, null);

            // These four buttons have only a background, numbered by btntype.
            case "btn_quest":
                return new IconArt("pic/console/btn_quest_0" + btntype + ".bat", null, null, null);
            case "btn_shop":
                return new IconArt("pic/console/btn_shop_0" + btntype + ".bat", null, null, null);
            case "btn_shine":
                return new IconArt("pic/console/btn_shine_0" + btntype + ".bat", null, null, null);
            case "btn_stop2":
                return new IconArt("pic/console/btn_stop_02_0" + btntype + ".bat", null, null, null);

            case "mini_lock":
                return new IconArt("pic/console/btn_mini_lock_0" + btntype + ".png", null, null, null);

            // report and play carry only a Text image; btntype "1" picks .png and other values
            // .bat.
            case "report":
                return new IconArt(null, null, null,
                                   "pic/public/text/report_0" + btntype +
                                   (btntype == "1" ? ".png" : ".bat"));
            case "play":
                return new IconArt(null, null, null,
                                   "pic/public/text/play_0" + btntype +
                                   (btntype == "1" ? ".png" : ".bat"));

            case "elog":
                return new IconArt(null, null, null,
                                   "pic/magic/cooltop_btn_0" + btntype +
                                   (btntype == "1" ? ".png" : ".bat"));
            // flog takes .bat for btntype "1" and .png otherwise, the reverse of elog.
            case "flog":
                return new IconArt(null, null, null,
                                   "pic/magic/cooltop_btn_02_0" + btntype +
                                   (btntype == "1" ? ".bat" : ".png"));

            // These four arrow buttons have a sprite but no background.
            case "nextup":
                return new IconArt(null, "pic/console/btnicon_nextup_0" + btntype + ".png", null, null);
            case "nextdown":
                return new IconArt(null, "pic/console/btnicon_nextdown_0" + btntype + ".png", null, null);
            case "advancedup":
                return new IconArt(null, "pic/console/btnicon_advancedup_0" + btntype + ".png", null, null);
            case "advanceddown":
                return new IconArt(null, "pic/console/btnicon_advanceddown_0" + btntype + ".png", null, null);

            // catalog text images, independent of btntype
            case "luckmaster":
                // Text here is a name without a path, and the luckmaster background sits under
                // pic/magic, not pic/console.
                return new IconArt("pic/magic/btn_luckmaster_01.bat", null, null,
                                   "FUNCTION_MAGIC_LUCKMASTER_PNG01");
            case "voice":
                return new IconArt(VoiceBg, null, null, "FUNCTION_CMD_VOICE_PNG01");
            case "mouse-hand":
                return new IconArt("pic/console/btn_mouse_01.bat", null, null,
                                   "FUNCTION_MOUSE_HAND_PNG01");
            case "mouse-eye":
                return new IconArt("pic/console/btn_mouse_01.bat", null, null,
                                   "FUNCTION_MOUSE_EYE_PNG01");
            case "equipment":
                return new IconArt("pic/console/btn_equipment_01.bat", null, null,
                                   "FUNCTION_EQUIPMENT_PNG01");

            default:
                // Any unlisted btnid beginning with close gets the same art that ResolveBtnFixed
                // gives close_button.
                if (btnid.StartsWith("close"))
                    return new IconArt("pic/console/btn_close.png",
                                       "pic/console/btnicon_close.png", null, null);

                // Unlisted ids beginning with magic share the btn_shine_01 pair, unlike btn_shine,
                // which uses a .bat path by btntype; every other id yields null.
                if (btnid.StartsWith("magic"))
                    return new IconArt("pic/console/btn_shine_01.png",
                                       "pic/console/btnicon_shine_01.png", null, null);
                return null;
        }
    }

    /// <summary>Radio buttons (<c>cls_radio*</c>): <c>btn_on</c>/<c>btn_off</c> with a sprite by <c>btntype</c>.</summary>
    private static IconArt ResolveRadio (string btntype)
    {
        const string On  = "pic/console/btn_on.png";
        const string Off = "pic/console/btn_off.png";
        // Sprite("on") gives "pic/console/btnon_099.png" and Sprite("off") gives
        // "pic/console/btnoff_099.png".
        string Sprite (string n) => "pic/console/btn" + n + "_099.png";
        switch (btntype)
        {
            // Plain and type-prefixed values map alike, so "1" and "type1" both give the on
            // background with the on sprite.
            case "1": case "type1":
                return new IconArt(On, Sprite("on"), null, null);
            case "2": case "type2":
                return new IconArt(Off, Sprite("off"), null, null);

            // radio_hunt_*: one state per command
            case "hunt-still":
                return new IconArt(On, Sprite("on"), null, null);
            case "hunt-charge":
                return new IconArt(On, Sprite("off"), null, null);
            case "hunt-detour":
                return new IconArt(Off, Sprite("on"), null, null);
            case "hunt-home":
                return new IconArt(Off, Sprite("off"), null, null);

            default:
                // ResolveRadio never returns null: an unknown btntype is spliced into the sprite
                // path, so "x" gives "pic/console/btnx_03_01.png" with the off background.
                return new IconArt(Off, "pic/console/btn" + btntype + "_03_01.png", null, null);
        }
    }

    /// <summary>
    /// Catalog command of a magic command button; none is known, so the result is always <c>null</c>.
    /// </summary>
    private static string? MagicOrderCommand (string btnid, string? magicId)
    {
        if (magicId is null)
            return null;
        return null;
    }
}
