using System.Buffers.Binary;
using System.Text;
using LorriNix.Contracts;

namespace LorriNix.Tests.Contracts;

public sealed class IpcFrameProtocolTests
{
    [Fact]
    public async Task A_message_written_to_the_pipe_reads_back_whole()
    {
        using var pipe = new MemoryStream();
        var hello = new HelloPayload(1, 4, "Hub", "1.0.0");
        await IpcFrameProtocol.WriteMessageAsync(pipe, IpcMessageType.Hello, hello, Guid.NewGuid());

        var bytes = pipe.ToArray();
        // A frame is a 4-byte little-endian length prefix followed by the body. The prefix does
        // not count itself.
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(bytes));
        pipe.Position = 0;
        var envelope = await IpcFrameProtocol.ReadMessageAsync(pipe);
        Assert.Equal(hello, IpcMessageCodec.ReadPayload<HelloPayload>(envelope!, IpcMessageType.Hello));
        // A clean end of stream at a frame boundary gives null, not an exception.
        Assert.Null(await IpcFrameProtocol.ReadMessageAsync(pipe));
    }

    [Fact]
    public async Task Frames_outside_the_size_limits_are_refused()
    {
        using var pipe = new MemoryStream();
        await Assert.ThrowsAsync<IpcProtocolException>(() => IpcFrameProtocol.WriteAsync(pipe, Array.Empty<byte>()).AsTask());
        // Bodies must be 1 to 1048576 bytes (1 MiB). One byte more is refused on write.
        await Assert.ThrowsAsync<IpcProtocolException>(() => IpcFrameProtocol.WriteAsync(pipe, new byte[1048577]).AsTask());
        await IpcFrameProtocol.WriteAsync(pipe, new byte[1048576]);

        var oversized = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(oversized, 1048577);
        // The length prefix alone is checked, before any body is read.
        await Assert.ThrowsAsync<IpcProtocolException>(() => IpcFrameProtocol.ReadAsync(new MemoryStream(oversized)).AsTask());
    }

    [Fact]
    public async Task A_stream_ending_inside_a_frame_is_a_violation()
    {
        // [5, 0] ends inside the prefix. [5, 0, 0, 0, 1, 2] declares 5 body bytes but has 2. Both
        // surface as EndOfStreamException, not IpcProtocolException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => IpcFrameProtocol.ReadAsync(new MemoryStream([5, 0])).AsTask());
        await Assert.ThrowsAsync<EndOfStreamException>(() => IpcFrameProtocol.ReadAsync(new MemoryStream([5, 0, 0, 0, 1, 2])).AsTask());
    }
}

public sealed class IpcMessageCodecTests
{
    private static byte[] Raw(string json) => Encoding.UTF8.GetBytes(json);

    [Fact]
    public void Envelope_rules_are_enforced()
    {
        // Hello needs a request id. Error may omit one, and decodes with RequestId null.
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.Encode(IpcMessageType.Hello, new HelloPayload(1, 4, "Hub", "1")));
        var error = IpcMessageCodec.Decode(IpcMessageCodec.Encode(IpcMessageType.Error, new ErrorPayload("busy", "Core is busy.")));
        Assert.Null(error.RequestId);
        // Reading a payload as a type other than the envelope's is refused.
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.ReadPayload<HelloPayload>(error, IpcMessageType.Hello));

        var id = Guid.NewGuid();
        const string payload = """{"minimumProtocolVersion":1,"maximumProtocolVersion":4,"clientName":"Hub","clientVersion":"1"}""";
        Assert.Equal(IpcMessageType.Hello, IpcMessageCodec.Decode(Raw($$"""{"protocolVersion":4,"messageType":"hello","requestId":"{{id}}","payload":{{payload}}}""")).MessageType);
        // messageType must be the string name; the number 0 is refused.
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.Decode(Raw($$"""{"protocolVersion":4,"messageType":0,"requestId":"{{id}}","payload":{{payload}}}""")));
        // Unknown properties are refused both on the envelope and inside the payload.
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.Decode(Raw($$"""{"protocolVersion":4,"messageType":"hello","requestId":"{{id}}","payload":{{payload}},"extra":1}""")));
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.Decode(Raw($$"""{"protocolVersion":4,"messageType":"hello","requestId":"{{id}}","payload":{"extra":1,{{payload[1..]}}}""")));
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.Decode(Raw($$"""{"protocolVersion":0,"messageType":"hello","requestId":"{{id}}","payload":{{payload}}}""")));
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.Decode(Raw("not json")));
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.Decode(ReadOnlySpan<byte>.Empty));
    }

    private static void Refused<T>(IpcMessageType type, T payload) =>
        Assert.Throws<IpcProtocolException>(() => IpcMessageCodec.Encode(type, payload, Guid.NewGuid()));

    private static void Accepted<T>(IpcMessageType type, T payload) =>
        Assert.Equal(type, IpcMessageCodec.Decode(IpcMessageCodec.Encode(type, payload, Guid.NewGuid())).MessageType);

    [Fact]
    public void Payloads_are_validated_per_type()
    {
        Refused(IpcMessageType.Hello, new HelloPayload(0, 4, "Hub", "1"));
        // The minimum may not exceed the maximum (3 > 2).
        Refused(IpcMessageType.Hello, new HelloPayload(3, 2, "Hub", "1"));
        Refused(IpcMessageType.Hello, new HelloPayload(1, 4, " ", "1"));

        Accepted(IpcMessageType.SetRecordsRetention, new SetRecordsRetentionPayload(RecordsRetentionOptions.Unlimited));
        Refused(IpcMessageType.SetRecordsRetention, new SetRecordsRetentionPayload(20));
        Refused(IpcMessageType.SetRecordsFrameRate, new SetRecordsFrameRatePayload(45));

        Accepted(IpcMessageType.SetRecordsStorage, new SetRecordsStoragePayload(Path.Combine(Path.GetTempPath(), "Records")));
        Refused(IpcMessageType.SetRecordsStorage, new SetRecordsStoragePayload("Records"));
        Refused(IpcMessageType.SetRecordsStorage, new SetRecordsStoragePayload(Path.GetPathRoot(Path.GetTempPath())!));

        var manual = new ManualInputSettingsPayload(0.1, 0.5, 1);
        Accepted(IpcMessageType.UpdateMotionSettings, new UpdateMotionSettingsPayload(new TrackingSettingsPayload(true, 0.5, 0.5), manual));
        // Gains and deadzone are range-checked: PositionGain 3.5 and Deadzone 0.4 are refused,
        // while 0.1 is accepted.
        Refused(IpcMessageType.UpdateMotionSettings, new UpdateMotionSettingsPayload(new TrackingSettingsPayload(true, 0.5, 0.5, PositionGain: 3.5), manual));
        Refused(IpcMessageType.UpdateMotionSettings, new UpdateMotionSettingsPayload(new TrackingSettingsPayload(true, 0.5, 0.5), manual with { Deadzone = 0.4 }));

        var snapshot = new UpdateSnapshotPayload(ProductUpdateStage.Idle, "1.2.0", "1.3.0",
            new UpdateSettingsPayload(true, ProductUpdateChannel.Stable), true, true, false, 0, 0, null,
            "An update is ready.", "", null, "", false);
        Accepted(IpcMessageType.UpdateStateChanged, new UpdateStateChangedPayload(snapshot));
        // Each single change below breaks consistency with the rest of the snapshot, so validation
        // spans fields, not each field alone.
        Refused(IpcMessageType.UpdateStateChanged, new UpdateStateChangedPayload(snapshot with { AvailableVersion = "" }));
        Refused(IpcMessageType.UpdateStateChanged, new UpdateStateChangedPayload(snapshot with { FollowedChannel = ProductUpdateChannel.Beta }));
        Refused(IpcMessageType.UpdateStateChanged, new UpdateStateChangedPayload(snapshot with { WhatsNewVersion = "1.2.0" }));

        var account = new AccountSnapshotPayload(AccountAuthenticationState.SignedIn, EntitlementState.Active, true, true,
            false, "Driver", null, DateTimeOffset.UtcNow, null, "Signed in.");
        Accepted(IpcMessageType.AccountStateChanged, new AccountStateChangedPayload(account));
        Refused(IpcMessageType.AccountStateChanged, new AccountStateChangedPayload(account with { AuthenticationState = AccountAuthenticationState.SignedOut }));
        Refused(IpcMessageType.AccountStateChanged, new AccountStateChangedPayload(account with { EntitlementState = EntitlementState.Grace }));
        // A grace end with no last validation is refused.
        Refused(IpcMessageType.AccountStateChanged, new AccountStateChangedPayload(account with { LastValidatedAtUtc = null, GraceEndsAtUtc = DateTimeOffset.UtcNow }));
    }
}
