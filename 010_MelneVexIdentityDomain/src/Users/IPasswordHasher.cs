namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Abstracción para hashear contraseñas (Dependency Inversion).
/// La implementación vive en Infrastructure.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>
    /// Genera un hash para la contraseña proporcionada.
    /// </summary>
    /// <param name="password">Contraseña en texto plano.</param>
    /// <returns>Hash generado y salt utilizado.</returns>
    (string Hash, string Salt) Hash(string password);

    /// <summary>
    /// Verifica si una contraseña coincide con un hash y salt dados.
    /// </summary>
    bool Verify(string password, string hash, string salt);
}
