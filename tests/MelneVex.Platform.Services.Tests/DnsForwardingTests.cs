/*
 * The DNS responder forwards a name it has no record for to the upstream that Dns:UpstreamServers
 * names, on that upstream's port: here a small DNS answerer of the test's own on a loopback port
 * that alone knows the name.
 */
using System.Net;
using System.Net.Sockets;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.Tests;

public class DnsForwardingTests
{
    [Fact]
    public async Task Responder_answers_a_name_only_its_upstream_knows()
    {
        var name = DomainName.Parse("outside.upstream.test");
        var answer = IPAddress.Parse("192.0.2.7");
        var upstreamPort = FreeUdpPort();
        var upstream = new DnsServer(new IServerTransport[] { new UdpServerTransport(new IPEndPoint(IPAddress.Loopback, upstreamPort), 2000) });
        upstream.QueryReceived += (_, e) =>
        {
            var query = (DnsMessage)e.Query;
            var response = query.CreateResponseInstance();
            if (query.Questions.Any(q => q.Name.Equals(name)))
                response.AnswerRecords.Add(new ARecord(name, 60, answer));
            else
                response.ReturnCode = ReturnCode.NxDomain;
            e.Response = response;
            return Task.CompletedTask;
        };
        upstream.Start();

        var listenPort = FreeUdpPort();
        using var host = ServicesTestHost.Create(new Dictionary<string, string?>
        {
            ["Dns:Enabled"] = "true",
            ["Dns:ListenPort"] = listenPort.ToString(),
            ["Dns:UpstreamServers"] = $"127.0.0.1:{upstreamPort}",
        });
        var responder = host.Get<DnsResponderService>();
        await responder.StartAsync(CancellationToken.None);
        try
        {
            // The responder binds its port five seconds after its start.
            using var client = new DnsClient(new[] { IPAddress.Loopback }, new IClientTransport[] { new UdpClientTransport(listenPort) }, true, 2000);
            DnsMessage? reply = null;
            for (var i = 0; i < 20 && reply?.AnswerRecords.Count is not > 0; i++)
            {
                await Task.Delay(500);
                reply = await client.ResolveAsync(name, RecordType.A);
            }
            Assert.Equal(answer, Assert.IsType<ARecord>(Assert.Single(reply!.AnswerRecords)).Address);
        }
        finally
        {
            await responder.StopAsync(CancellationToken.None);
            upstream.Stop();
        }
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
