/*
 * Persists the single refresh token that AuthService reads at construction, rewrites and deletes.
 */
namespace Peltato.Core.Auth;

public interface IRefreshTokenStorage
{
    string? Read();
    void Write(string refreshToken);
    void Delete();
}
