using LorriNix.Contracts;

// Writes one Hello message with the Core pipe's framing and codec, reads it back and prints it.
using var pipe = new MemoryStream();
await IpcFrameProtocol.WriteMessageAsync(pipe, IpcMessageType.Hello,
    new HelloPayload(1, 4, "LorriNix example", "1.0.0"), Guid.NewGuid());
Console.WriteLine($"Framed {pipe.Length} bytes.");

pipe.Position = 0;
var envelope = await IpcFrameProtocol.ReadMessageAsync(pipe)
    ?? throw new InvalidOperationException("The stream ended before the message.");
var hello = IpcMessageCodec.ReadPayload<HelloPayload>(envelope, IpcMessageType.Hello);
Console.WriteLine($"Read {envelope.MessageType} v{envelope.ProtocolVersion} ({envelope.RequestId}): {hello}");
