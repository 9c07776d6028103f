/*
 * Declares enums for connection kind, event subject and success filters, and stream provisioning
 * outcomes.
 */
namespace MelneVex.Identity.Infrastructure.Services;

public enum NatsConnectionType
{
    Platform,
    App,
    Unknown
}

public enum SsoEventSubjectFilter
{
    All,
    Roles,
    Users
}

public enum SsoEventSuccessFilter
{
    All,
    Success,
    Failed
}

public enum SsoStreamProvisionOutcome
{
    AlreadyExists,
    Created,
    NotConfigured,
    Failed,
    Exists,
    NotFound,
    Adopted
}
