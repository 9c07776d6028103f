/*
 * Holds a backup verification's status, its summary text and its steps as strings.
 */
namespace BradeTro.Web.Services.AppBackup;

public sealed record BackupVerifyResult(
    BackupVerifyStatus Status,
    string Summary,
    IReadOnlyList<string> Steps);
