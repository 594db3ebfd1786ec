using BrariRo.Grpc;
using Google.Protobuf;

namespace BrariRo.Shared.Tests;

public class GrpcContractTests
{
    [Fact]
    public void Descriptor_BuildsWithEveryMessage_AndSnapshotRoundTrips()
    {
        // These counts pin the contract, so adding or removing a message or RPC requires updating
        // them.
        Assert.Equal(47, BrariroReflection.Descriptor.MessageTypes.Count);
        Assert.Equal(23, BrariRoService.Descriptor.Methods.Count);

        var snapshot = new SystemSnapshotProto
        {
            Timestamp = 42,
            MachineName = "m",
            LatencyMode = LatencyModeProto.LatencyFull,
            Adapters = { new AdapterSnapshotProto { Name = "eth0", InOctets = 5 } },
            Connections = { new ConnectionSnapshotProto { Pid = 7, RemotePort = 443, State = "ESTABLISHED" } },
            ProcessSummaries = { new ProcessTrafficSummaryProto { ProcessName = "curl", BytesSent = 9 } },
            PendingPrompts = { new PendingPromptProto { PromptId = "p" } },
        };
        var parsed = SystemSnapshotProto.Parser.ParseFrom(snapshot.ToByteArray());
        // Generated protobuf equality compares every field, nested lists included.
        Assert.Equal(snapshot, parsed);
        Assert.Equal("eth0", parsed.Adapters[0].Name);
        // The 443u literal matches the field's unsigned type.
        Assert.Equal(443u, parsed.Connections[0].RemotePort);
    }
}
