/*
 * Carries a pass flag, produced file names and a message.
 */
using System.Buffers.Binary;

namespace Genesis.Validator.Intake;

public sealed record FbxEmbeddedTextureExtractionResult(bool Passed, IReadOnlyList<string> FileNames, string Message);
