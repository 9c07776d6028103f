/*
 * Plain data carriers for the DNS setup service: a status snapshot, and a set of three setup
 * options, each with a title, a description and ordered step strings. Every string and collection
 * property starts non-null (an empty string, empty list or array, or a new option), so serializers
 * and views can read them without null checks.
 */
namespace MelneVex.Platform.Services.Services;

public class DnsStatus
{
    public bool Enabled { get; set; }
    public int ListenPort { get; set; }
    public string WildcardDomain { get; set; } = "";
    public string UpstreamServers { get; set; } = "";
    public List<string> RegisteredRecords { get; set; } = new();
}

public class DnsSetupInstructions
{
    public string ServerIp { get; set; } = "";
    public string WildcardDomain { get; set; } = "";
    public DnsSetupOption OptionA_Router { get; set; } = new();
    public DnsSetupOption OptionB_PerDevice { get; set; } = new();
    public DnsSetupOption OptionC_Wildcard { get; set; } = new();
}

public class DnsSetupOption
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string[] Steps { get; set; } = Array.Empty<string>();
}
