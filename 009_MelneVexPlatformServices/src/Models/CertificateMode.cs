/*
 * Names the three ways an app certificate is obtained: self-signed, Let's Encrypt or custom.
 */
namespace MelneVex.Platform.Services.Models;

public enum CertificateMode
{
    SelfSigned,
    LetsEncrypt,
    Custom,
    None
}
