using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// 当用户首次从 LDAP/AD 登录并在本地创建时触发。
/// </summary>
public sealed record UserCreatedFromLdapDomainEvent(UserId UserId, Email Email) : DomainEvent;
