/*
 * Names a scene or panel and its module; lists show the title.
 */
namespace M2UI.App.Services;

public sealed record SceneRef(string Title, string Module, bool IsPanel)
{
    public override string ToString() => Title;
}
