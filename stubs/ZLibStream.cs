/*
 * Stand-in for System.IO.Compression.ZLibStream, which .NET Framework 4.8 lacks: the zlib
 * format (RFC 1950) around the framework's DeflateStream, a two-byte header before the deflate
 * data and the Adler-32 sum of the plain bytes after it. Only what src/ calls is here.
 */
namespace System.IO.Compression;

public sealed class ZLibStream : Stream
{
    private readonly Stream _basis;
    private readonly DeflateStream _deflate;
    private readonly bool _open, _schrijven;
    private uint _a = 1, _b;

    public ZLibStream(Stream basis, CompressionMode modus, bool leaveOpen = false)
    {
        _basis = basis;
        _open = leaveOpen;
        _schrijven = modus == CompressionMode.Compress;
        // Writes the same fixed header bytes whatever the level, and on reading skips two bytes
        // without checking them; .NET's ZLibStream matches the header to the level and rejects a
        // bad header.
        if (_schrijven) basis.Write([0x78, 0x9C], 0, 2);
        else if (basis.ReadByte() < 0 || basis.ReadByte() < 0) throw new InvalidDataException("Geen zlib-gegevens.");
        _deflate = new DeflateStream(basis, modus, true);
    }

    public ZLibStream(Stream basis, CompressionLevel niveau, bool leaveOpen = false) : this(basis, CompressionMode.Compress, leaveOpen)
    {
        _deflate.Dispose();
        _deflate = new DeflateStream(basis, niveau, true);
    }

    public override bool CanRead => !_schrijven;
    public override bool CanWrite => _schrijven;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => _deflate.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// Unlike .NET, the Adler-32 trailer is never verified on reading.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => _deflate.Read(buffer, offset, count);

    public override void Write(byte[] buffer, int offset, int count)
    {
        for (int i = offset; i < offset + count; i++) { _a = (_a + buffer[i]) % 65521; _b = (_b + _a) % 65521; }
        _deflate.Write(buffer, offset, count);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _deflate.Dispose();
            uint som = (_b << 16) | _a;
            if (_schrijven) _basis.Write([(byte)(som >> 24), (byte)(som >> 16), (byte)(som >> 8), (byte)som], 0, 4);
            if (!_open) _basis.Dispose();
        }
        base.Dispose(disposing);
    }
}
