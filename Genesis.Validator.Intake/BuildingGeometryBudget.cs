/*
 * Measures binary FBX geometry and turns the triangle total into a budget warning. Inspect reads
 * each distinct path, checks the binary header and walks the node tree with the recursive local
 * ReadNodes. ReadNodes adds to vertex, triangle and mesh counters that all files share. A caught
 * read or format error returns the totals so far with the error text as the reason. Any reason
 * makes the measurement incomplete, so Warning reports it instead of judging triangles.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Genesis.Validator.Intake;

public sealed record BuildingGeometryMeasurement( long Triangles, long Vertices, int Meshes, string? UnknownReason = null )
{
    /// <summary>
    /// Needs no reason and at least one counted polygon array; vertex arrays alone leave it
    /// incomplete.
    /// </summary>
    public bool IsComplete => UnknownReason is null && Meshes > 0;
}

public static class BuildingGeometryBudget
{
    /// <summary>
    /// Non-downtown, 75,000 triangles: above 50,000 but not above 100,000, so it returns the
    /// suggested-budget warning; exactly 100,000 still gets that warning.
    /// </summary>
    public static string? Warning( BuildingGeometryMeasurement measurement, bool downtown )
    {
        if ( !measurement.IsComplete )
            return "GEOMETRY NOT FULLY MEASURED — " + measurement.UnknownReason;
        var good = downtown ? 100_000 : 50_000;
        var heavy = downtown ? 200_000 : 100_000;
        return measurement.Triangles <= heavy
            ? (measurement.Triangles <= good ? null : "OVER SUGGESTED BUDGET — above the warning threshold.")
            : "HIGH GEOMETRY COST — above the severe warning threshold.";
    }

    public static BuildingGeometryMeasurement Inspect( IEnumerable<string> paths )
    {
        var vertices = 0L; var triangles = 0L; var meshes = 0;
        try
        {
            // Paths differing only in letter case are read once.
            foreach ( var path in paths.Distinct( StringComparer.OrdinalIgnoreCase ) )
            {
                using var file = File.OpenRead( path );
                using var reader = new BinaryReader( file, Encoding.UTF8, leaveOpen: true );
                // A mismatch throws, but counts from earlier files are kept.
                if ( !reader.ReadBytes( 23 ).AsSpan().SequenceEqual( "Kaydara FBX Binary  \0\x1A\0"u8 ) )
                    throw new InvalidDataException( "ASCII FBX or another source format is not supported by this geometry counter." );
                // Version 7500 and above uses 64-bit node header fields: 25 header bytes (8+8+8+1)
                // instead of 13 (4+4+4+1).
                var wide = reader.ReadUInt32() >= 7500;
                ReadNodes( reader, file.Length, wide, 0 );
            }
            return new BuildingGeometryMeasurement( triangles, vertices, meshes,
                meshes == 0 ? "No measurable binary FBX mesh was found. Procedural, prefab and compiled-only geometry needs review in s&box." : null );
        }
        catch ( Exception exception ) when ( exception is IOException or InvalidDataException or OverflowException or UnauthorizedAccessException )
        {
            return new BuildingGeometryMeasurement( triangles, vertices, meshes, exception.Message );
        }

        // The boundary is the file length at the top level, then the parent node's end offset;
        // children lie between the skipped properties and the node's end.
        void ReadNodes( BinaryReader reader, long boundary, bool wide, int depth )
        {
            if ( depth > 64 ) throw new InvalidDataException( "FBX nesting is too deep to measure safely." );
            var stream = reader.BaseStream;
            while ( stream.Position + (wide ? 25 : 13) <= boundary )
            {
                long end = wide ? checked( (long)reader.ReadUInt64() ) : reader.ReadUInt32();
                var properties = wide ? reader.ReadUInt64() : reader.ReadUInt32();
                long propertyBytes = wide ? checked( (long)reader.ReadUInt64() ) : reader.ReadUInt32();
                var nameBytes = reader.ReadByte();
                // An all-zero end offset marks the null record that closes a child list.
                if ( end == 0 ) return;
                // The end must lie beyond the header just read and within the parent.
                if ( end > boundary || end <= stream.Position ) throw new InvalidDataException( "Invalid FBX node extent." );
                var name = Encoding.UTF8.GetString( reader.ReadBytes( nameBytes ) );
                var propertiesStart = checked( stream.Position + propertyBytes );
                if ( propertiesStart > end ) throw new InvalidDataException( "Invalid FBX property extent." );
                if ( name is "PolygonVertexIndex" or "Vertices" )
                {
                    // Requires one array property of at least 13 bytes: a type byte and three
                    // uint32 fields.
                    if ( properties != 1 || propertyBytes < 13 ) throw new InvalidDataException( "Unsupported FBX geometry array." );
                    var type = (char)reader.ReadByte(); var count = reader.ReadUInt32(); var encoding = reader.ReadUInt32(); var bytes = reader.ReadUInt32();
                    // The stored byte length must fill the rest of the property block; encoding 0
                    // is raw and 1 is zlib.
                    if ( encoding > 1 || bytes != propertiesStart - stream.Position || count > 100_000_000 ) throw new InvalidDataException( "Invalid or excessively large FBX array; measurement requires manual review." );
                    // Three coordinates per vertex: a count of 24 gives 8 vertices; only the array
                    // header is read.
                    if ( name == "Vertices" ) { if ( type is not ('d' or 'f') || count % 3 != 0 ) throw new InvalidDataException( "Invalid FBX vertex array." ); vertices = checked( vertices + count / 3 ); }
                    else
                    {
                        if ( type != 'i' ) throw new InvalidDataException( "Unsupported FBX polygon array type." );
                        if ( encoding == 0 && bytes != count * 4L ) throw new InvalidDataException( "Invalid polygon byte count." );
                        // BoundedReadStream does not override Dispose, so disposing the chain
                        // leaves the file stream open.
                        using var logical = new BoundedReadStream( stream, bytes );
                        using ZLibStream? inflated = encoding == 1 ? new ZLibStream( logical, CompressionMode.Decompress, true ) : null;
                        using var buffered = new BufferedStream( (Stream?)inflated ?? logical, 65536 );
                        using var data = new BinaryReader( buffered, Encoding.UTF8, true );
                        var polygonSize = 0L;
                        for ( uint index = 0; index < count; index++ )
                        {
                            polygonSize++; var vertex = data.ReadInt32();
                            // A negative index closes a polygon, which counts as polygonSize − 2
                            // triangles: 0,1,2,-4 is a quad giving 2.
                            if ( vertex < 0 ) { if ( polygonSize < 3 ) throw new InvalidDataException( "Degenerate FBX polygon encountered." ); triangles = checked( triangles + polygonSize - 2 ); polygonSize = 0; }
                        }
                        if ( polygonSize != 0 ) throw new InvalidDataException( "Unterminated FBX polygon." );
                        // The decoded data must end exactly after count integers.
                        if ( data.BaseStream.ReadByte() != -1 ) throw new InvalidDataException( "Unexpected polygon array data." );
                        meshes++;
                    }
                }
                // Restores the position that buffered or inflated reads may have moved.
                stream.Position = propertiesStart;
                ReadNodes( reader, end, wide, depth + 1 );
                stream.Position = end;
            }
        }
    }

    /// <summary>
    /// A forward-only view that stops at a byte limit, returning 0 afterwards, which ZLibStream
    /// reads as end of input.
    /// </summary>
    private sealed class BoundedReadStream : Stream
    {
        private Stream source; private long remaining;
        public BoundedReadStream( Stream source, long remaining ) { this.source = source; this.remaining = remaining; }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read( byte[] buffer, int offset, int count ) => Read( buffer.AsSpan( offset, count ) );
        /// <summary>
        /// Each read is capped at the remaining bytes, and the limit shrinks by the bytes actually
        /// read.
        /// </summary>
        public override int Read( Span<byte> buffer ) { var read = source.Read( buffer[..(int)Math.Min( buffer.Length, remaining )] ); remaining -= read; return read; }
        public override void Flush() { } public override long Seek( long offset, SeekOrigin origin ) => throw new NotSupportedException(); public override void SetLength( long value ) => throw new NotSupportedException(); public override void Write( byte[] buffer, int offset, int count ) => throw new NotSupportedException();
    }
}
