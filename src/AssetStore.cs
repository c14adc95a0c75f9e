using System.Reflection;

namespace ChestGUIEditorHost;

// The editor's web files, embedded in the exe under "web/" when the build had a src\web folder.
// Without them this is the developer build: IsPlaceholder is true and nothing is found.
internal sealed class AssetStore
{
    readonly Assembly _asm = typeof(AssetStore).Assembly;

    public bool IsPlaceholder => _asm.GetManifestResourceInfo("web/index.html") is null;

    public bool TryGet(string path, out byte[] bytes, out string mime)
    {
        // The bare origin is the editor's start page.
        string name = "web/" + (path.Trim('/').Length == 0 ? "index.html" : path.TrimStart('/'));
        bytes = Array.Empty<byte>();
        mime = Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream",
        };
        using var s = _asm.GetManifestResourceStream(name);
        if (s is null) return false;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        bytes = ms.ToArray();
        return true;
    }
}
