namespace Genesis.Validator.Core.BuildingLibrary;

/// <summary>
/// Byte identity of one file used in a validation session.
///
/// <para>Carries a resource path, the file's byte length and its SHA-256.</para>
/// </summary>
/// <param name="ResourcePath">Resource path of the file.</param>
/// <param name="ByteLength">Byte length of the file.</param>
/// <param name="Sha256">SHA-256 of the file.</param>
public sealed record ValidationSessionFileIdentity(
    string ResourcePath,
    long ByteLength,
    string Sha256);
