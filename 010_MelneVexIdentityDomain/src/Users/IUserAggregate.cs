/*
 * Declares the user storage contract and the enum of where a user authenticates. Users are found
 * by ID, Email, Username or an external login's provider and key pair; ListAsync pages with skip
 * and take, while GetAllAsync loads every user. AuthenticationSource separates local password
 * users from those signed in through a directory or an external provider.
 */
namespace MelneVex.Identity.Domain.Users;

public interface IUserRepository
{
    Task<User?> GetByIdAsync(UserId id, CancellationToken cancellationToken = default);
    Task<User?> GetByEmailAsync(Email email, CancellationToken cancellationToken = default);
    Task<User?> GetByUsernameAsync(Username username, CancellationToken cancellationToken = default);
    Task<bool> ExistsByEmailAsync(Email email, CancellationToken cancellationToken = default);
    Task<bool> ExistsByUsernameAsync(Username username, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both the provider name and the provider key are passed, so a key is looked up together with
    /// its provider.
    /// </summary>
    Task<User?> GetByExternalLoginAsync(string provider, string providerKey, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<User>> ListAsync(int skip, int take, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<User>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<int> CountAsync(CancellationToken cancellationToken = default);
    void Add(User user);
    void Update(User user);
    void Delete(User user);
}

/// <summary>
/// Fuente de autenticación del usuario.
/// </summary>
public enum AuthenticationSource
{
    /// <summary>Usuario local con contraseña almacenada.</summary>
    Local,
    /// <summary>Usuario autenticado desde LDAP/Active Directory.</summary>
    Ldap,
    /// <summary>Usuario autenticado desde un IdP externo (Google, Azure AD, etc.).</summary>
    ExternalIdp
}
