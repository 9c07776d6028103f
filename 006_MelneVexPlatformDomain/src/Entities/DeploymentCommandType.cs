/*
 * String constants naming the command a deployment job carries: shared-infrastructure setup and
 * resyncs, per-app provisioning, the phased native-app install, upgrade and uninstall steps, the
 * retired single-shot commands, and image builds. The values are stored with jobs and matched when
 * a job is picked up, so changing any string leaves already stored jobs of that kind unmatched.
 * Each value is const, so it is copied into every assembly that uses it when that assembly is
 * built, and a changed value only takes effect where callers are rebuilt.
 */
using System;

namespace MelneVex.Platform.Domain.Entities
{
    public static class DeploymentCommandType
    {
        /// <summary>
        /// Each value should stay distinct from every other value here, or two commands can no
        /// longer be told apart once stored.
        /// </summary>
        public const string InstallAppAsync = "INSTALL_APP_ASYNC";
        public const string InstallSharedInfra = "INSTALL_SHARED_INFRA";
        public const string PreflightSharedInfra = "PREFLIGHT_SHARED_INFRA";
        public const string GrantPostgresPermission = "GRANT_POSTGRES_PERMISSION";
        public const string RotatePostgresPassword = "ROTATE_POSTGRES_PASSWORD";
        public const string ProvisionPerAppInfra = "PROVISION_PER_APP_INFRA";
        public const string InstallMinIoClientBinary = "INSTALL_MINIO_CLIENT_BINARY";
        public const string InstallMinIoServerBinary = "INSTALL_MINIO_SERVER_BINARY";
        public const string ResyncRedisFromConf = "RESYNC_REDIS_FROM_CONF";
        public const string ResyncNatsFromConf = "RESYNC_NATS_FROM_CONF";
        public const string ApplyNatsUsers = "APPLY_NATS_USERS";
        public const string ResyncMinioFromService = "RESYNC_MINIO_FROM_SERVICE";
        public const string MigrateNativeAppsToEnvFile = "MIGRATE_NATIVE_APPS_TO_ENV_FILE";
        public const string ReconcileAllApps = "RECONCILE_ALL_APPS";

        // Phased install. New code uses these; the legacy single-shot
        // constants below remain so any in-flight job persisted by an
        // older build resumes correctly.
        public const string InstallNativeAppPreflight = "INSTALL_NATIVE_APP_PREFLIGHT";
        /// <summary>
        /// The four install commands mirror the first four InstallPhases names; InstallPhases also
        /// has an observe phase with no matching command here.
        /// </summary>
        public const string InstallNativeAppProvision = "INSTALL_NATIVE_APP_PROVISION";
        public const string InstallNativeAppValidate = "INSTALL_NATIVE_APP_VALIDATE";
        public const string InstallNativeAppStart = "INSTALL_NATIVE_APP_START";
        public const string UpgradeNativeAppPreflight = "UPGRADE_NATIVE_APP_PREFLIGHT";
        public const string UpgradeNativeAppStart = "UPGRADE_NATIVE_APP_START";
        public const string UninstallNativeAppCleanup = "UNINSTALL_NATIVE_APP_CLEANUP";

        // Legacy single-shot constants. Kept so DeploymentJobs persisted by an
        // older build that hasn't completed yet can still be picked up after
        // an upgrade. New code MUST NOT enqueue these.
        [Obsolete("Use InstallNativeAppPreflight / Provision / Validate / Start. Kept for backward compat with in-flight jobs from older builds.")]
        public const string InstallNativeApp = "INSTALL_NATIVE_APP";
        [Obsolete("Use UpgradeNativeAppPreflight / UpgradeNativeAppStart. Kept for backward compat with in-flight jobs from older builds.")]
        public const string UpgradeNativeApp = "UPGRADE_NATIVE_APP";
        [Obsolete("Use UninstallNativeAppCleanup. Kept for backward compat with in-flight jobs from older builds.")]
        public const string UninstallNativeApp = "UNINSTALL_NATIVE_APP";

        public const string DeployImageBuild = "DEPLOY_IMAGE_BUILD";
    }
}
