/*
 * Pairs a hostname with an IP address, both held as plain strings that the record itself never
 * parses.
 */
namespace MelneVex.Platform.Services;

public record DnsResponderRecordRequest(string Hostname, string IpAddress);
