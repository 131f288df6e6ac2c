namespace M2UI.App.Services;

/// <summary>
/// 工作区：客户端定位 + 目录索引 + 脚本仓库 + 只读资源读取环 + 配置，一次加载。
/// </summary>
public sealed partial class Workspace : IDisposable
{
}
