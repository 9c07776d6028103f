/*
 * Wraps a Postgres password that passed validation at construction. Null, empty or whitespace-only
 * input throws, and so does any value shorter than 16 characters after trimming. The trimmed
 * string is what gets stored. Implicit conversions run in both directions, and a string converted
 * to this type goes through the same checks and can throw.
 */
namespace MelneVex.Platform.Services.Domain;

/// <summary>
/// A validated PostgreSQL password. Guarantees: not empty, not
/// whitespace-only, meets the entropy minimum (16 characters).
///
/// <para>This type makes the validity explicit in the
/// type system instead of runtime checks:</para>
///
/// <code>
/// // Before: runtime check, easy to forget
/// if (string.IsNullOrWhiteSpace(password))
///     throw new InvalidOperationException("password is empty");
///
/// // After: compile-time guarantee, impossible to forget
/// PostgresPassword pwd = secretManager.ResolveCurrentPassword(slug);
/// </code>
///
/// <para>Implicit conversions ensure backward compatibility — all
/// existing call sites that pass <c>string</c> to methods accepting
/// <c>PostgresPassword</c> continue to work without changes.</para>
/// </summary>
public readonly record struct PostgresPassword
{
    /// <summary>The raw password value (guaranteed non-empty).</summary>
    public string Value { get; }

    /// <summary>
    /// Minimum length: 16 characters.
    /// </summary>
    public const int MinLength = 16;

    /// <summary>
    /// Creates a validated PostgreSQL password.
    /// </summary>
    /// <param name="value">
    /// The password string. Must be non-empty, non-whitespace-only,
    /// and at least <see cref="MinLength"/> characters.
    /// </param>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="value"/> is null, empty,
    /// whitespace-only, or below <see cref="MinLength"/>.
    /// </exception>
    public PostgresPassword(string? value)
    {
        // This check runs first so that the Trim call below never sees null.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException(
                "PostgreSQL password cannot be null, empty, or whitespace-only. " +
                "This is a bug - the caller must resolve a valid password from " +
                "the canonical secret file before constructing this value.",
                nameof(value));

        // Length is measured after trimming, so padding cannot lift a short password over the
        // minimum. "  abc  " counts as 3 characters and throws. A 16-character value wrapped in
        // spaces is accepted and stored without the spaces.
        var trimmed = value.Trim();
        if (trimmed.Length < MinLength)
            throw new ArgumentException(
                $"PostgreSQL password too short: {trimmed.Length} chars " +
                $"(minimum {MinLength}). The canonical secret file may be " +
                $"truncated or corrupted.",
                nameof(value));

        // Only a value that passed both checks reaches this assignment, and it is stored trimmed.
        Value = trimmed;
    }

    /// <summary>
    /// Implicit conversion from <c>string</c> for backward compatibility.
    /// Existing call sites that pass a string to a method accepting
    /// <see cref="PostgresPassword"/> continue to work.
    /// </summary>
    public static implicit operator PostgresPassword(string value) => new(value);

    /// <summary>
    /// Implicit conversion to <c>string</c> for backward compatibility.
    /// Code that expects a string value can still use this type.
    /// </summary>
    public static implicit operator string(PostgresPassword pwd) => pwd.Value;

    /// <summary>
    /// ToString and the string conversion both return the stored password text itself.
    /// </summary>
    public override string ToString() => Value;
}
