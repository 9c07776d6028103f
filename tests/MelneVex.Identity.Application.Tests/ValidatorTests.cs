/*
 * The FluentValidation rules of the part, one group per command family: user creation, sign-in
 * and the external identity providers (create and update share their URL and path rules).
 */
using MelneVex.Identity.Application.Authentication.Commands.Login;
using MelneVex.Identity.Application.IdentityProviders.Commands;
using MelneVex.Identity.Application.Users.Commands.CreateUser;

namespace MelneVex.Identity.Application.Tests;

/// <summary>
/// Each test builds a validator directly, without the mediator pipeline, and compares the sorted,
/// distinct failing property names from Failing with the expected set. An empty array means the
/// command is valid, and each case changes one or two fields from a valid baseline, so the listed
/// names pin down which rule fired.
/// </summary>
public class ValidatorTests
{
    private static string[] Failing<T>(FluentValidation.IValidator<T> validator, T command) =>
        validator.Validate(command).Errors.Select(e => e.PropertyName).Distinct().OrderBy(p => p).ToArray();

    [Fact]
    public void CreateUser_ChecksEmailUsernamePassword_AndOptionalFieldsOnlyWhenPresent()
    {
        var v = new CreateUserCommandValidator();

        // A one-character password passes while an empty one fails below; dot, hyphen and digit
        // are accepted in a username.
        Assert.Empty(Failing(v, new CreateUserCommand("ann@example.com", "ann.lee-1", "x")));
        // A space in the username makes it fail.
        Assert.Equal(new[] { "Username" }, Failing(v, new CreateUserCommand("ann@example.com", "ann lee", "x")));
        // A three-letter username passes elsewhere while the two-letter "an" fails here, and "ann"
        // is not a valid email.
        Assert.Equal(new[] { "Email", "Password", "Username" }, Failing(v, new CreateUserCommand("ann", "an", "")));
        // A 101-character first name and a 21-digit phone number fail, while an empty last name
        // passes because optional fields are checked only when present.
        Assert.Equal(new[] { "FirstName", "PhoneNumber" }, Failing(v, new CreateUserCommand(
            "ann@example.com", "ann", "x", FirstName: new string('a', 101), LastName: "", PhoneNumber: new string('1', 21))));
    }

    [Fact]
    public void Login_RequiresIdentifierAndPassword_AndCapsTheIdentifier()
    {
        var v = new LoginCommandValidator();

        Assert.Empty(Failing(v, new LoginCommand("ann", "pw")));
        // An identifier of only spaces counts as missing, just like the empty password.
        Assert.Equal(new[] { "Identifier", "Password" }, Failing(v, new LoginCommand("   ", "")));
        // A 257-character identifier fails the length cap.
        Assert.Equal(new[] { "Identifier" }, Failing(v, new LoginCommand(new string('a', 257), "pw")));
    }

    [Fact]
    public void ExternalIdp_CreateChecksNameProtocolAndSecret_BothCheckUrlAndCallbackPath()
    {
        var create = new CreateExternalIdpCommandValidator();
        // A local factory with a valid baseline, where each case overrides one argument.
        CreateExternalIdpCommand Create(string name = "azure-ad_1", string protocol = "OIDC", string authority = "https://login.example.com",
            string secret = "s", string? callback = null) =>
            new(name, "Azure", protocol, authority, "client", secret, callback, "openid", true, null);

        Assert.Empty(Failing(create, Create()));
        // The space in "Azure AD" fails, while underscore and hyphen in the baseline name pass.
        Assert.Equal(new[] { "Name" }, Failing(create, Create(name: "Azure AD")));
        Assert.Equal(new[] { "Protocol" }, Failing(create, Create(protocol: "oauth2")));
        Assert.Equal(new[] { "ClientSecret" }, Failing(create, Create(secret: "")));
        // An ftp authority fails the URL rule, and a callback without a leading slash fails the
        // path rule.
        Assert.Equal(new[] { "Authority", "CallbackPath" }, Failing(create, Create(authority: "ftp://x", callback: "signin")));

        var update = new UpdateExternalIdpCommandValidator();
        // The update command has no name or protocol, and its empty secret is accepted.
        UpdateExternalIdpCommand Update(string authority, string? callback) =>
            new(Guid.NewGuid(), "Azure", authority, "client", "", callback, null, false, null);

        // An http authority is accepted, and a callback of only spaces counts as absent.
        Assert.Empty(Failing(update, Update("http://idp.local", "  ")));
        // A relative authority fails, and "callback" fails for lacking a leading slash.
        Assert.Equal(new[] { "Authority", "CallbackPath" }, Failing(update, Update("/relative", "callback")));
    }
}
