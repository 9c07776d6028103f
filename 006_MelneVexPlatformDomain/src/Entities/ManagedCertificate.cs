/*
 * How a managed certificate is obtained, and whether it is currently ready.
 */
namespace MelneVex.Platform.Domain.Entities;

public enum ManagedCertificateMode
{
    LetsEncryptHttp01 = 0,
    Custom = 1,
    SelfSigned = 2
}

public enum ManagedCertificateStatus
{
    Ready = 0,
    NotReady = 1
}
