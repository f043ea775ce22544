using System.Buffers.Binary;

namespace LorriNix.Contracts;

/// <summary>
/// Stream framing for the Core pipe: a four-byte little-endian length prefix followed by one
/// UTF-8 JSON envelope per frame.
/// </summary>
public static class IpcFrameProtocol
{
    /// <summary>
    /// Writes one frame: the JSON body's length as a four-byte little-endian integer, then the
    /// body itself, followed by a flush.
    /// </summary>
    public static async ValueTask WriteAsync(Stream stream, ReadOnlyMemory<byte> message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Checked before anything is written, so an oversized or empty message leaves the stream
        // untouched.
        ValidateLength(message.Length);

        byte[] prefix = new byte[IpcProtocol.LengthPrefixSize];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, message.Length);

        await stream.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
        // Flushing after the body hands the complete frame to the peer rather than leaving it
        // buffered.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the next frame. Returns <see langword="null" /> when the peer closed the stream at a
    /// frame boundary; a stream that ends mid-frame is a protocol violation and throws.
    /// </summary>
    public static async ValueTask<byte[]?> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        byte[] prefix = new byte[IpcProtocol.LengthPrefixSize];
        // Only one byte is read first, so zero bytes here means a clean close; any shortfall after
        // this throws from ReadExactlyAsync instead.
        if (await stream.ReadAsync(prefix.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) == 0)
        {
            return null; // Clean end of stream at a frame boundary.
        }

        await ReadExactlyAsync(stream, prefix.AsMemory(1), part: "length prefix", cancellationToken).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        // Checked before the buffer is allocated, so a corrupt prefix cannot ask for more than
        // MaximumFrameSize bytes; zero or negative lengths also throw.
        ValidateLength(length);

        byte[] message = new byte[length];
        await ReadExactlyAsync(stream, message, part: "message body", cancellationToken).ConfigureAwait(false);
        return message;
    }

    /// <summary>
    /// Serializes the message for the given protocol version and frames it in one step.
    /// </summary>
    public static async ValueTask WriteMessageAsync<TPayload>(
        Stream stream,
        IpcMessageType messageType,
        TPayload payload,
        Guid? requestId = null,
        int protocolVersion = IpcProtocol.CurrentVersion,
        CancellationToken cancellationToken = default)
    {
        byte[] message = IpcMessageCodec.Encode(messageType, payload, requestId, protocolVersion);
        await WriteAsync(stream, message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads and decodes the next frame, or returns <see langword="null" /> when the peer closed
    /// the stream at a frame boundary.
    /// </summary>
    public static async ValueTask<IpcEnvelope?> ReadMessageAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        byte[]? message = await ReadAsync(stream, cancellationToken).ConfigureAwait(false);
        return message is null ? null : IpcMessageCodec.Decode(message);
    }

    private static void ValidateLength(int length)
    {
        // An empty body is rejected too, so every frame carries at least one byte of JSON.
        if (length <= 0)
        {
            throw new IpcProtocolException("Frame length must be positive.");
        }

        if (length > IpcProtocol.MaximumFrameSize)
        {
            throw new IpcProtocolException($"Frame length {length} exceeds the {IpcProtocol.MaximumFrameSize}-byte limit.");
        }
    }

    private static async ValueTask ReadExactlyAsync(Stream stream, Memory<byte> buffer, string part, CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            // Stream.ReadAsync may return fewer bytes than asked for, so the loop repeats until
            // the slice is full.
            int read = await stream.ReadAsync(buffer[offset..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException($"IPC stream ended during the {part}.");
            }

            offset += read;
        }
    }
}
