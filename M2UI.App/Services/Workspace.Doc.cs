namespace M2UI.App.Services;

/// <summary>
/// One open client: an overlay stack (game over files) plus its catalogs.
/// Every path is derived from the client folder, so switching clients is one reconfigure.
/// </summary>
public sealed partial class Workspace : IDisposable
{
}
