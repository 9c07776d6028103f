/*
 * A licence request sent to the vendor and polled until it is decided: who asked, for which
 * products (JSON), the vendor's last reported status and the task's own outcome.
 */
namespace MelneVex.Platform.Domain.Entities;

public class LicenseRequestTask
{
    public int Id { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string RequestedProductsJson { get; set; } = "[]";
    public LicenseRequestTaskStatus Status { get; set; }
    public string? LastVendorStatus { get; set; }
    public DateTime? LastPolledAt { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
}
