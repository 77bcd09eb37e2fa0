using System.IO;

/// <summary>
/// A class to track progress of reading from a stream
/// </summary>
public class ProgressStream : Stream
{
    #region Member Variables
    private readonly Stream _input;
    private readonly long _length;
    private long _bytes;
    #endregion Member Variables

    #region Constructors
    /// <summary>
    /// Construct a ProgressStream from an input stream that has a known length
    /// </summary>
    /// <param name="input">The source Stream to read from</param>
    /// <param name="length">The total length of bytes available from the input stream</param>
    public ProgressStream(Stream input, long length)
    {
        _input = input;
        _length = length;
    }
    #endregion Constructors

    #region Properties
    /// <summary>
    /// The progress on this stream, between 0.0f and 1.0f inclusive where 0.0f is after construction
    /// and 1.0f is after bytes equal to the value given at construction have been read from the stream
    /// </summary>
    public float Progress
    {
        get
        {
            // Can exceed 1 if more bytes are read than the given length; a zero length gives NaN
            // or infinity.
            return _bytes / (float)_length;
        }
    }
    public override bool CanRead { get { return _input.CanRead; } }
    public override bool CanSeek { get { return _input.CanSeek; } }
    public override bool CanWrite { get { return _input.CanWrite; } }
    /// <summary>
    /// Reports the inner stream's length, which can differ from the length passed for progress.
    /// </summary>
    public override long Length { get { return _input.Length; } }
    public override long Position
    {
        get { return _input.Position; }
        set
        {
            _input.Position = value;
        }
    }
    #endregion Properties

    #region Overriden Methods
    protected override void Dispose(bool disposing)
    {
        // Disposing forces Progress to 1 so listeners see completion even when reading stopped
        // early.
        this._bytes = _length;
        _input.Dispose();
        base.Dispose(disposing);
    }
    public override int Read(byte[] buffer, int offset, int count)
    {
        var r = _input.Read(buffer, offset, count);
        // Only bytes actually read count; seeking does not move progress, so Progress tracks bytes
        // consumed, not position.
        _bytes += r;
        return r;
    }
    public override void Flush()
    {
        _input.Flush();
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        return _input.Seek(offset, origin);
    }
    public override void SetLength(long value)
    {
        _input.SetLength(value);
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        _input.Write(buffer, offset, count);
    }
    #endregion Overriden Methods
}
