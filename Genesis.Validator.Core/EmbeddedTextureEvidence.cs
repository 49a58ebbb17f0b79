/*
 * Describes one embedded texture by ordinal, size and SHA-256, listing the candidate files that
 * match it.
 */
namespace Genesis.Validator.Core;

public sealed record EmbeddedTextureEvidence(int Ordinal, long Bytes, string Sha256, IReadOnlyList<string> MatchingCandidateFiles);
