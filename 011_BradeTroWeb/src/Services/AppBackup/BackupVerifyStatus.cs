/*
 * Outcome of a backup verification run.
 */
namespace BradeTro.Web.Services.AppBackup;

public enum BackupVerifyStatus
{
    Verified,
    Failed,
}
