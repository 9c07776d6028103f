/*
 * System-wide settings entity holding password policy, site branding and self-registration rules.
 * Create gives an instance with a new id and a creation time, and every other property keeps its
 * initializer default. Each of the three Update methods replaces one group of fields and stamps
 * UpdatedAt, and GetPasswordOptions hands the password group out as a PasswordOptions value.
 */
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Settings;

using System;
using System.Collections.Generic;

/// <summary>
/// Settings实体 - 管理系统级配置数据
/// </summary>
public class Settings : Entity<SettingsId>
{
    /// <summary>
    /// 密码最小长度
    /// </summary>
    public int PasswordMinLength { get; private set; } = 6;

    /// <summary>
    /// 密码最大长度
    /// </summary>
    public int PasswordMaxLength { get; private set; } = 128;

    /// <summary>
    /// 密码是否需要大写字母
    /// </summary>
    public bool PasswordRequireUppercase { get; private set; }

    /// <summary>
    /// 密码是否需要小写字母
    /// </summary>
    public bool PasswordRequireLowercase { get; private set; }

    /// <summary>
    /// 密码是否需要数字
    /// </summary>
    public bool PasswordRequireDigit { get; private set; }

    /// <summary>
    /// 密码是否需要特殊字符
    /// </summary>
    public bool PasswordRequireSpecialCharacter { get; private set; }

    /// <summary>
    /// 密码允许的特殊字符集
    /// </summary>
    public string PasswordSpecialCharacters { get; private set; } = "!@#$%^&*()_+-=[]{}|;:,.<>?";

    /// <summary>
    /// 站点名称
    /// </summary>
    public string SiteName { get; private set; } = "SSO Server";

    /// <summary>
    /// 站点Logo URL
    /// </summary>
    public string? SiteLogo { get; private set; }

    /// <summary>
    /// 站点Footer
    /// </summary>
    public string? SiteFooter { get; private set; }

    /// <summary>
    /// 是否允许自助注册：null=跟随客户端设置（不强制），true=强制允许，false=强制禁止
    /// </summary>
    public bool? SelfRegistrationEnabled { get; private set; }

    /// <summary>
    /// 自助注册允许的邮箱域名（逗号分隔）。
    /// NULL 或空字符串 = 允许所有域名；有具体列表时仅允许这些域名注册。
    /// </summary>
    public string? SelfRegistrationAllowedDomains { get; private set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; private set; }

    /// <summary>
    /// 私有构造函数(用于EF Core)
    /// </summary>
    private Settings() { }

    /// <summary>
    /// 创建新的配置实例
    /// </summary>
    public static Settings Create()
    {
        // Only Id and CreatedAt are set, so a fresh instance has a 6 to 128 character password
        // length, no character-class requirements, the site name "SSO Server", no logo or footer,
        // and self-registration left null, which means it follows the client setting.
        return new Settings
        {
            Id = SettingsId.New(),
            CreatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// 更新密码策略
    /// </summary>
    public void UpdatePasswordPolicy(
        int minLength,
        int maxLength,
        bool requireUppercase,
        bool requireLowercase,
        bool requireDigit,
        bool requireSpecialCharacter,
        string specialCharacters)
    {
        // Each field is overwritten with no merging, so a caller changing only the minimum length
        // must still pass the current values of the other six.
        PasswordMinLength = minLength;
        PasswordMaxLength = maxLength;
        PasswordRequireUppercase = requireUppercase;
        PasswordRequireLowercase = requireLowercase;
        PasswordRequireDigit = requireDigit;
        PasswordRequireSpecialCharacter = requireSpecialCharacter;
        PasswordSpecialCharacters = specialCharacters;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// 更新站点设置
    /// </summary>
    public void UpdateSiteSettings(string siteName, string? siteLogo, string? siteFooter)
    {
        // A null logo or footer clears the stored value.
        SiteName = siteName;
        SiteLogo = siteLogo;
        SiteFooter = siteFooter;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// 更新自助注册设置
    /// </summary>
    /// <param name="enabled">null=跟随客户端，true/false=强制</param>
    /// <param name="allowedDomains">允许的邮箱域名（逗号分隔），null 或空 = 允许所有域名</param>
    public void UpdateSelfRegistration(bool? enabled, string? allowedDomains)
    {
        // null, true and false are all stored as given, so passing null hands control back to the
        // client setting.
        SelfRegistrationEnabled = enabled;
        // Blank input is stored as null so that allowing every domain has one representation; for
        // example "  " becomes null, while "a.com,b.com" is kept as written, without trimming or
        // splitting.
        SelfRegistrationAllowedDomains = string.IsNullOrWhiteSpace(allowedDomains) ? null : allowedDomains;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// 获取密码验证选项
    /// </summary>
    public PasswordOptions GetPasswordOptions()
    {
        // Builds a new PasswordOptions from the current values, so later policy updates do not
        // change an options object already handed out.
        return new PasswordOptions
        {
            MinLength = PasswordMinLength,
            MaxLength = PasswordMaxLength,
            RequireUppercase = PasswordRequireUppercase,
            RequireLowercase = PasswordRequireLowercase,
            RequireDigit = PasswordRequireDigit,
            RequireSpecialCharacter = PasswordRequireSpecialCharacter,
            SpecialCharacters = PasswordSpecialCharacters
        };
    }
}

/// <summary>
/// SettingsId值对象
/// </summary>
public class SettingsId : ValueObject
{
    public Guid Value { get; }

    /// <summary>
    /// The value is stored as given, and New is the only factory that Settings.Create uses.
    /// </summary>
    public SettingsId(Guid value)
    {
        Value = value;
    }

    public static SettingsId New() => new(Guid.NewGuid());

    protected override IEnumerable<object?> GetEqualityComponents()
    {
        yield return Value;
    }
}
