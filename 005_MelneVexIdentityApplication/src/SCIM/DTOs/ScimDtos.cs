/*
 * SCIM 2.0 resources (RFC 7643/7644) as the provisioning handlers read and return them: users,
 * groups and the list response, with their JSON names in SCIM's camelCase and the core schema URNs.
 * Active defaults to true, so a payload that omits it provisions an active user.
 */
using System.Text.Json.Serialization;

namespace MelneVex.Identity.Application.SCIM.DTOs;

/// <summary>
/// A payload without userName deserializes with UserName as an empty string rather than null; Id
/// and Meta stay null until the server fills them in.
/// </summary>
public sealed class ScimUser
{
    /// <summary>
    /// A payload that carries its own schemas array replaces this default list rather than adding
    /// to it.
    /// </summary>
    [JsonPropertyName("schemas")]
    public List<string> Schemas { get; init; } = ["urn:ietf:params:scim:schemas:core:2.0:User"];

    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("externalId")]
    public string? ExternalId { get; init; }

    [JsonPropertyName("userName")]
    public string UserName { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public ScimUserName? Name { get; init; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; init; }

    /// <summary>
    /// Emails stays null when the payload omits it, unlike a group's Members, which starts as an
    /// empty list.
    /// </summary>
    [JsonPropertyName("emails")]
    public List<ScimEmail>? Emails { get; init; }

    [JsonPropertyName("active")]
    public bool Active { get; init; } = true;

    [JsonPropertyName("meta")]
    public ScimMeta? Meta { get; init; }
}

public sealed class ScimUserName
{
    [JsonPropertyName("formatted")]
    public string? Formatted { get; init; }

    [JsonPropertyName("givenName")]
    public string? GivenName { get; init; }

    [JsonPropertyName("familyName")]
    public string? FamilyName { get; init; }
}

public sealed class ScimEmail
{
    [JsonPropertyName("value")]
    public string? Value { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>
    /// Primary is false unless the payload sends true, so an email list may have no primary entry.
    /// </summary>
    [JsonPropertyName("primary")]
    public bool Primary { get; init; }
}

/// <summary>
/// Created and LastModified hold DateTimeOffset.MinValue until they are set.
/// </summary>
public sealed class ScimMeta
{
    [JsonPropertyName("resourceType")]
    public string ResourceType { get; init; } = string.Empty;

    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; init; }

    [JsonPropertyName("lastModified")]
    public DateTimeOffset LastModified { get; init; }

    [JsonPropertyName("location")]
    public string? Location { get; init; }
}

public sealed class ScimGroup
{
    [JsonPropertyName("schemas")]
    public List<string> Schemas { get; init; } = ["urn:ietf:params:scim:schemas:core:2.0:Group"];

    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("members")]
    public List<ScimGroupMember> Members { get; init; } = [];

    [JsonPropertyName("meta")]
    public ScimMeta? Meta { get; init; }
}

/// <summary>
/// Value carries the member resource's id as a string, the SCIM reference to a user; Display is
/// optional text.
/// </summary>
public sealed class ScimGroupMember
{
    [JsonPropertyName("value")]
    public string Value { get; init; } = string.Empty;

    [JsonPropertyName("display")]
    public string? Display { get; init; }
}

/// <summary>
/// Per RFC 7644, TotalResults counts every match, while Resources and ItemsPerPage describe only
/// the returned page, and StartIndex numbers results from 1.
/// </summary>
public sealed class ScimListResponse<T>
{
    [JsonPropertyName("schemas")]
    public List<string> Schemas { get; init; } = ["urn:ietf:params:scim:api:messages:2.0:ListResponse"];

    [JsonPropertyName("totalResults")]
    public int TotalResults { get; init; }

    [JsonPropertyName("itemsPerPage")]
    public int ItemsPerPage { get; init; }

    [JsonPropertyName("startIndex")]
    public int StartIndex { get; init; }

    /// <summary>
    /// The capital R is deliberate: RFC 7644 names this ListResponse attribute "Resources", the one
    /// exception to camelCase here.
    /// </summary>
    [JsonPropertyName("Resources")]
    public List<T> Resources { get; init; } = [];
}
