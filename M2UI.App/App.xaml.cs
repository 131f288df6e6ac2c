using System.Windows;

namespace M2UI.App;

/// <summary>
/// M2UI 应用入口。
/// </summary>
public partial class App : Application
{
}
