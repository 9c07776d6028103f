/*
 * Holds the internal service token; its empty default makes introspection answer 404.
 */
namespace BradeTro.Web.Controllers;

public sealed class InternalServicesOptions
{
    public const string SectionName = "InternalServices";

    public string Token { get; set; } = string.Empty;
}
