/*
 * Builds small binary FBX files in memory for tests. Each node is written as a 32-bit record, and
 * its end offset and property-list length are patched in after the record's contents are written.
 * House describes a model as a tree of Node values, and Write serializes that tree after the file
 * header.
 */
using System.Text;

namespace Genesis.Validator.Tests;

/// <summary>Writes small binary FBX files (version 7400, 32-bit node records) for tests.</summary>
internal static class TestFbx
{
    public sealed record Node(string Name, object[] Properties, params Node[] Children);

    /// <summary>
    /// A model with one quad and one triangle (3 triangles), the given material names and, for each
    /// texture name, a RelativeFilename string that references it.
    /// </summary>
    public static byte[] House(string[] materials, params string[] textures) => Write(
        new Node("Objects", [],
            new Node("Geometry", ["Geometry::House"],
                new Node("Vertices", [new double[] { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 0, 0, 1 }]),
                new Node("PolygonVertexIndex", [new[] { 0, 1, 2, -4, 0, 1, -5 }]))),
        new Node("Materials", [], materials.Select(name => new Node("Material", ["Material::" + name])).ToArray()),
        new Node("Textures", [], textures.Select(name => new Node("RelativeFilename", ["textures/" + name])).ToArray()));

    public static byte[] Write(params Node[] nodes)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // The fixed binary FBX magic, followed by the version number as a 32-bit little-endian
        // value.
        writer.Write("Kaydara FBX Binary  \0\u001A\0"u8);
        writer.Write(7400u);
        foreach (var node in nodes) WriteNode(writer, node);
        // Thirteen zero bytes form the null record that ends the top-level node list.
        writer.Write(new byte[13]);
        // Flushing pushes any buffered bytes into the MemoryStream before ToArray copies it.
        writer.Flush();
        return stream.ToArray();
    }

    private static void WriteNode(BinaryWriter writer, Node node)
    {
        var stream = writer.BaseStream;
        var start = stream.Position;
        // The end offset and property-list length are written as zeros here and patched once the
        // record is complete.
        writer.Write(0u);
        writer.Write((uint)node.Properties.Length);
        writer.Write(0u);
        var name = Encoding.UTF8.GetBytes(node.Name);
        // The name length is a single byte, so names must be at most 255 UTF-8 bytes.
        writer.Write((byte)name.Length);
        writer.Write(name);
        var propertiesStart = stream.Position;
        foreach (var property in node.Properties) WriteProperty(writer, property);
        var propertiesEnd = stream.Position;
        if (node.Children.Length > 0)
        {
            foreach (var child in node.Children) WriteNode(writer, child);
            // A node with children ends its child list with a 13-byte null record. A childless
            // node, such as an empty Materials list, gets none.
            writer.Write(new byte[13]);
        }

        var end = stream.Position;
        stream.Position = start;
        // The end offset is the absolute position in the file, because the MemoryStream starts at
        // the header at position 0.
        writer.Write((uint)end);
        // The property-list length sits 8 bytes into the record, after the end offset and the
        // property count.
        stream.Position = start + 8;
        writer.Write((uint)(propertiesEnd - propertiesStart));
        stream.Position = end;
    }

    private static void WriteProperty(BinaryWriter writer, object property)
    {
        switch (property)
        {
            case string text:
                var bytes = Encoding.UTF8.GetBytes(text);
                writer.Write((byte)'S'); writer.Write((uint)bytes.Length); writer.Write(bytes);
                break;
            case int number:
                writer.Write((byte)'I'); writer.Write(number);
                break;
            case double[] values:
                // Arrays are written with their element count, encoding 0 for uncompressed, and
                // their byte length. For example, the 15 vertices give a byte length of 120.
                writer.Write((byte)'d'); writer.Write((uint)values.Length); writer.Write(0u); writer.Write((uint)(values.Length * 8));
                foreach (var value in values) writer.Write(value);
                break;
            case int[] values:
                writer.Write((byte)'i'); writer.Write((uint)values.Length); writer.Write(0u); writer.Write((uint)(values.Length * 4));
                foreach (var value in values) writer.Write(value);
                break;
            default:
                // Only strings, ints and int or double arrays are supported. Any other type
                // throws.
                throw new ArgumentException("Unsupported test FBX property.", nameof(property));
        }
    }
}
