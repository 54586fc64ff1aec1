/*
 * Keeps the Supabase refresh token in one plain file beside AppState's state.json, so a restart
 * can mint a new access token without asking the user to sign in again.
 */
using System.IO;
using Peltato.Core.Auth;

namespace Peltato.App.Storage;

public sealed class RefreshTokenFile : IRefreshTokenStorage
{
    private readonly string _path;

    /// <param name="path">The file; it need not exist yet.</param>
    public RefreshTokenFile(string path)
    {
        _path = path;
    }

    public string? Read()
    {
        try { return File.Exists(_path) ? File.ReadAllText(_path).Trim() : null; }
        catch { return null; }
    }

    public void Write(string refreshToken) => File.WriteAllText(_path, refreshToken);

    public void Delete() => File.Delete(_path);
}
