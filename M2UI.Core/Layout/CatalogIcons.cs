namespace M2UI.Core.Layout;

/// <summary>
/// Icons of the client's catalogs by kind and id: "magic" draws a skill icon on the skill base,
/// "command" a command icon on the command base (the folders btnMove's skill and cmd buttons use).
/// </summary>
public static class CatalogIcons
{
    public static IconArt? Resolve (string kind, string id) => kind switch
    {
        "magic"   => new IconArt("pic/console/iconbg6.png", $"pic/console/skill-icons/{id}.png", "pic/console/iconbg6s.png", null),
        "command" => new IconArt("pic/console/iconbg3.png", $"pic/console/cmd-icons/{id}.png", null, null),
        _ => null,
    };
}
