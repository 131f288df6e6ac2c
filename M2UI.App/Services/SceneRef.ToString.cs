/*
 * Names a scene or panel and its module; lists show the title.
 */
namespace M2UI.App.Services;

public sealed partial record SceneRef
{
    public override string ToString() => Title;
}
