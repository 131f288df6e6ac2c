namespace M2UI.App.Services;

/// <summary>一个可挂载的场景:标题、模块名、是否面板。</summary>
public sealed partial record SceneRef(string Title, string Module, bool IsPanel);
