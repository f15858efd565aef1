/*
 * Provides an in-memory, seekable stream backed by an array rented from the shared pool. A null
 * buffer marks the stream as disposed. length is the logical size of the data and position is the
 * cursor; position may lie past length after a seek, and the next write zero-fills the gap. To
 * grow, the stream rents a larger array, copies the data across and returns the old array cleared.
 * ToByteArray copies out exactly the written bytes, and Dispose gives the buffer back to the pool.
 */
using System;
using System.Buffers;
using System.IO;

namespace Scribe.Common.Windows.Utilities;

internal sealed class PooledWriteStream : Stream
{
    private byte[]? buffer = ArrayPool<byte>.Shared.Rent(256);
    /// <summary>
    /// Marks the end of the stream's data. Rented bytes beyond it may hold stale content until they
    /// are cleared.
    /// </summary>
    private int length;
    private int position;

    public override bool CanRead => buffer is not null;
    public override bool CanSeek => buffer is not null;
    public override bool CanWrite => buffer is not null;
    public override long Length
    {
        get
        {
            ThrowIfDisposed();
            return length;
        }
    }
    public override long Position
    {
        get
        {
            ThrowIfDisposed();
            return position;
        }
        set
        {
            ThrowIfDisposed();
            if (value is < 0 or > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            // Positions past length are allowed. Nothing is allocated until a write happens.
            position = (int)value;
        }
    }

    public override void Flush() => ThrowIfDisposed();

    public override int Read(byte[] destination, int offset, int count)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(destination);
        if (offset < 0 || count < 0 || destination.Length - offset < count)
        {
            throw new ArgumentOutOfRangeException();
        }

        // When position is at or past length this is zero or negative, so Read returns 0 to signal
        // end of stream.
        int copyByteCount = Math.Min(count, length - position);
        if (copyByteCount <= 0)
        {
            return 0;
        }

        Buffer.BlockCopy(buffer!, position, destination, offset, copyByteCount);
        position += copyByteCount;
        return copyByteCount;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        ThrowIfDisposed();
        long next = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => position + offset,
            SeekOrigin.End => length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin)),
        };

        // Going through the Position setter means a negative or oversized target throws and the
        // cursor stays where it was.
        Position = next;
        return position;
    }

    public override void SetLength(long value)
    {
        ThrowIfDisposed();
        if (value is < 0 or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        int newLength = (int)value;
        EnsureCapacity(newLength);
        if (newLength > length)
        {
            // Rented arrays can contain old bytes, so the newly exposed range is zeroed.
            Array.Clear(buffer!, length, newLength - length);
        }

        length = newLength;
        // Shrinking the stream pulls the cursor back to the new end.
        if (position > length)
        {
            position = length;
        }
    }

    public byte[] ToByteArray()
    {
        ThrowIfDisposed();
        // Copies only the first length bytes, because the rented array is usually larger than the
        // data.
        return new ReadOnlySpan<byte>(buffer, 0, length).ToArray();
    }

    public override void Write(byte[] source, int offset, int count)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(source);
        if (offset < 0 || count < 0 || source.Length - offset < count)
        {
            throw new ArgumentOutOfRangeException();
        }

        // checked turns int overflow into an OverflowException instead of a negative required
        // capacity.
        EnsureCapacity(checked(position + count));
        if (position > length)
        {
            // Zero-fills a gap left by seeking. For example, with length 4 and position 10, bytes
            // 4 to 9 are set to zero before the write at 10.
            Array.Clear(buffer!, length, position - length);
        }

        Buffer.BlockCopy(source, offset, buffer!, position, count);
        position += count;
        if (position > length)
        {
            length = position;
        }
    }

    public override void WriteByte(byte value)
    {
        ThrowIfDisposed();
        EnsureCapacity(checked(position + 1));
        if (position > length)
        {
            Array.Clear(buffer!, length, position - length);
        }

        buffer![position++] = value;
        if (position > length)
        {
            length = position;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (buffer is not null)
        {
            // clearArray wipes the contents before any other pool user can rent the array.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
            buffer = null;
        }

        base.Dispose(disposing);
    }

    private void EnsureCapacity(int requiredLength)
    {
        if (requiredLength <= buffer!.Length)
        {
            return;
        }

        // Doubling keeps growth amortized: a 256-byte buffer that needs 300 bytes rents at least
        // 512, and the pool may hand back an even larger array.
        byte[] newBuffer = ArrayPool<byte>.Shared.Rent(Math.Max(
            requiredLength,
            buffer.Length * 2));
        // Only the data up to length is copied. Write and WriteByte clear any gap up to position
        // afterwards.
        Buffer.BlockCopy(buffer, 0, newBuffer, 0, length);
        ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        buffer = newBuffer;
    }

    private void ThrowIfDisposed()
    {
        if (buffer is null)
        {
            throw new ObjectDisposedException(nameof(PooledWriteStream));
        }
    }
}
