/*
 * Holds one app's display data for the admin UI, with Status starting as "unknown" and AuthType as
 * "none".
 */
namespace BradeTro.Web.Pages;

public class AppUiModel
{
    public int Port { get; set; }

    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Domain { get; set; } = "";

    public string Status { get; set; } = "unknown";

    public string AuthType { get; set; } = "none";
}
