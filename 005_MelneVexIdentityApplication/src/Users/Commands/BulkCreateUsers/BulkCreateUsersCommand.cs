/*
 * Turns each bulk entry into a user with a generated password, deactivated unless the command says
 * otherwise, and records a result for every entry instead of stopping at the first failure.
 * Handle loads the password options once and calls CreateOneAsync for each entry. CreateOneAsync
 * checks that the email and username are free, builds the user from ResolveUsername and
 * GeneratePassword, and adds it to the repository. Nothing is persisted until the single
 * SaveChangesAsync after the loop, so one save call covers every staged user.
 */
using System.Linq;
using System.Security.Cryptography;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Settings;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Users.Commands.BulkCreateUsers;

/// <summary>
/// Administrative mass uploading of identities. Each entry only needs an email address;
/// the other columns are optional. Every created user has a random password assigned and,
/// unless Deactivated is false, is DEACTIVATED — they cannot log in until an administrator
/// activates them.
/// </summary>
public sealed record BulkUserEntry(
    string Email,
    string? FirstName = null,
    string? LastName = null,
    string? Department = null,
    string? Username = null);

public sealed record BulkCreateUsersCommand(IReadOnlyList<BulkUserEntry> Entries, bool Deactivated = true)
    : ICommand<IReadOnlyList<BulkCreateUserResult>>;

public sealed record BulkCreateUserResult(string Email, bool Created, Guid? UserId, string? Error);

public class BulkCreateUsersCommandHandler : IRequestHandler<BulkCreateUsersCommand, IReadOnlyList<BulkCreateUserResult>>
{
    private readonly IUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISettingsRepository _settingsRepository;
    private readonly ILogger<BulkCreateUsersCommandHandler> _logger;
    private readonly HashSet<string> _batchEmails = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _batchUsernames = new(StringComparer.OrdinalIgnoreCase);

    public BulkCreateUsersCommandHandler(
        IUserRepository userRepository,
        IPasswordHasher passwordHasher,
        IUnitOfWork unitOfWork,
        ISettingsRepository settingsRepository,
        ILogger<BulkCreateUsersCommandHandler> logger)
    {
        _userRepository = userRepository;
        _passwordHasher = passwordHasher;
        _unitOfWork = unitOfWork;
        _settingsRepository = settingsRepository;
        _logger = logger;
    }

    public async Task<IReadOnlyList<BulkCreateUserResult>> Handle(BulkCreateUsersCommand request, CancellationToken cancellationToken)
    {
        var results = new List<BulkCreateUserResult>(request.Entries.Count);
        _batchEmails.Clear();
        _batchUsernames.Clear();
        var settings = await _settingsRepository.GetAsync(cancellationToken);
        // When no settings are stored, PasswordOptions.Default governs generation and validation
        // for the whole batch.
        var passwordOptions = settings?.GetPasswordOptions() ?? PasswordOptions.Default;

        foreach (var entry in request.Entries)
        {
            // Any exception from one entry becomes a failed result carrying the exception message,
            // and the remaining entries are still processed.
            try
            {
                var result = await CreateOneAsync(entry, request.Deactivated, passwordOptions, cancellationToken);
                results.Add(result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[BulkCreate] Failed for {Email}: {ExType}: {ExMessage}",
                    entry.Email, ex.GetType().Name, ex.Message);
                results.Add(new BulkCreateUserResult(entry.Email, false, null, ex.Message));
            }
        }

        // This runs only after every entry is handled; if it throws, no results are returned to
        // the caller.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return results;
    }

    private async Task<BulkCreateUserResult> CreateOneAsync(
        BulkUserEntry entry,
        bool deactivated,
        PasswordOptions passwordOptions,
        CancellationToken ct)
    {
        // The trimmed address is used for lookup and creation, but the result always reports the
        // entry's email exactly as supplied.
        var email = Email.Of(entry.Email.Trim());
        var emailKey = entry.Email.Trim();
        if (_batchEmails.Contains(emailKey) || await _userRepository.ExistsByEmailAsync(email, ct))
            return new BulkCreateUserResult(entry.Email, false, null, "Email already exists");

        var username = ResolveUsername(entry);
        if (_batchUsernames.Contains(username.Value) || await _userRepository.ExistsByUsernameAsync(username, ct))
            return new BulkCreateUserResult(entry.Email, false, null, $"Username '{username.Value}' already exists");

        // The same options drive both generation and Password.Create, so the generated value is
        // built to satisfy the policy it is checked against.
        var rawPassword = GeneratePassword(passwordOptions);
        var password = Password.Create(rawPassword, _passwordHasher, passwordOptions);

        // Bulk entries have no phone column, so users are always created without one.
        PhoneNumber? phone = null;

        var user = User.Create(email, username, password, phone, entry.FirstName, entry.LastName);
        user.SetDepartment(entry.Department);
        user.SetGroups([]);
        if (deactivated) user.Deactivate(); // Identity stays inactive until an administrator activates it.

        _batchEmails.Add(emailKey);
        _batchUsernames.Add(username.Value);
        _userRepository.Add(user);
        _logger.LogInformation("[USER] Bulk-created user {Email} (deactivated: {Deactivated})", entry.Email, deactivated);

        return new BulkCreateUserResult(entry.Email, true, user.Id.Value, null);
    }

    private static Username ResolveUsername(BulkUserEntry entry)
    {
        var provided = entry.Username?.Trim();
        if (!string.IsNullOrWhiteSpace(provided))
            return Username.Of(provided);

        // Derive a valid username from the email local part.
        var local = entry.Email.Split('@')[0].Trim();
        var cleaned = new string(local.Where(char.IsLetterOrDigit).ToArray());
        // A local part with no letters or digits falls back to "user" plus the first six hex
        // characters of a new GUID.
        if (cleaned.Length == 0) cleaned = "user" + Guid.NewGuid().ToString("N")[..6];
        return Username.Of(cleaned.Length > 50 ? cleaned[..50] : cleaned);
    }

    private static string GeneratePassword(PasswordOptions options)
    {
        // These sets leave out l, o, I, O, 0 and 1.
        const string lower = "abcdefghijkmnpqrstuvwxyz";
        const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string digits = "23456789";
        const string special = "!@#$%^&*()_+-=[]{}|;:,.<>?";

        // The length is never below 12. MinLength 8 yields 12 characters, and MinLength 16 yields
        // 16.
        var length = Math.Max(options.MinLength, 12);
        // Lowercase letters and digits are always in the fill pool. Uppercase and special
        // characters join it only when the policy requires them, and each required class first
        // contributes one guaranteed character.
        var pool = lower + digits;
        var chars = new List<char>();

        if (options.RequireUppercase) { chars.Add(upper[RandomNumberGenerator.GetInt32(upper.Length)]); pool += upper; }
        if (options.RequireLowercase) { chars.Add(lower[RandomNumberGenerator.GetInt32(lower.Length)]); }
        if (options.RequireDigit) { chars.Add(digits[RandomNumberGenerator.GetInt32(digits.Length)]); }
        if (options.RequireSpecialCharacter) { chars.Add(special[RandomNumberGenerator.GetInt32(special.Length)]); pool += special; }

        while (chars.Count < length)
            chars.Add(pool[RandomNumberGenerator.GetInt32(pool.Length)]);

        // Ordering by random keys shuffles the guaranteed characters so they are not always at the
        // front.
        return new string(chars.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());
    }
}
