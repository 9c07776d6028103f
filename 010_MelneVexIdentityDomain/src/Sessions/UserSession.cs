/*
 * Tracks one sign-in session for a user and ties a UserId to a session id string, a client IP and
 * an optional user agent. Create opens the session as active with its creation and activity times
 * set. UpdateActivity moves the activity time forward only while the session is active. Revoke
 * ends the session once, and no method here makes it active again.
 */
using System;
using System.Collections.Generic;
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Users;

namespace MelneVex.Identity.Domain.Sessions;

/// <summary>
/// 用户会话实体
/// </summary>
public sealed class UserSession : Entity<UserSessionId>
{
    private UserSession(
        UserSessionId id,
        UserId userId,
        string sessionId,
        string ipAddress,
        string? userAgent) : base(id)
    {
        // userId, sessionId and ipAddress throw ArgumentNullException on null, while userAgent may
        // be null; empty strings are accepted.
        UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        SessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
        IpAddress = ipAddress ?? throw new ArgumentNullException(nameof(ipAddress));
        UserAgent = userAgent;
        // CreatedAt and LastActivityAt each read the clock separately, so they can differ by a
        // tick.
        CreatedAt = DateTimeOffset.UtcNow;
        LastActivityAt = DateTimeOffset.UtcNow;
        IsActive = true;
    }

    /// <summary>
    /// 用户ID
    /// </summary>
    public UserId UserId { get; private set; }
    
    /// <summary>
    /// OIDC会话ID
    /// </summary>
    public string SessionId { get; private set; } = null!;
    
    /// <summary>
    /// 客户端IP地址
    /// </summary>
    public string IpAddress { get; private set; } = null!;
    
    /// <summary>
    /// 用户代理
    /// </summary>
    public string? UserAgent { get; private set; }
    
    /// <summary>
    /// 会话创建时间
    /// </summary>
    public DateTimeOffset CreatedAt { get; private set; }
    
    /// <summary>
    /// 最后活动时间
    /// </summary>
    public DateTimeOffset LastActivityAt { get; private set; }
    
    /// <summary>
    /// 是否活跃
    /// </summary>
    public bool IsActive { get; private set; }
    
    /// <summary>
    /// 会话终止时间
    /// </summary>
    public DateTimeOffset? RevokedAt { get; private set; }

    /// <summary>
    /// 创建新会话
    /// </summary>
    public static UserSession Create(
        UserId userId,
        string sessionId,
        string ipAddress,
        string? userAgent = null)
    {
        // Each call generates a fresh UserSessionId, distinct from the sessionId string passed in.
        return new UserSession(
            UserSessionId.New(),
            userId,
            sessionId,
            ipAddress,
            userAgent);
    }

    /// <summary>
    /// 更新活动时间
    /// </summary>
    public void UpdateActivity()
    {
        // After Revoke this does nothing, so LastActivityAt keeps the last time seen before
        // revocation.
        if (!IsActive)
            return;
            
        LastActivityAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// 终止会话
    /// </summary>
    public void Revoke()
    {
        // Repeated calls return early, so RevokedAt keeps the time of the first revocation.
        if (!IsActive)
            return;
            
        IsActive = false;
        RevokedAt = DateTimeOffset.UtcNow;
    }
}

/// <summary>
/// 用户会话ID
/// </summary>
public sealed class UserSessionId : ValueObject
{
    public Guid Value { get; }

    private UserSessionId(Guid value)
    {
        Value = value;
    }

    /// <summary>
    /// Of rebuilds an id from an existing Guid, and New draws a fresh one.
    /// </summary>
    public static UserSessionId New() => new(Guid.NewGuid());
    public static UserSessionId Of(Guid value) => new(value);

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }

    public override string ToString() => Value.ToString();
}
