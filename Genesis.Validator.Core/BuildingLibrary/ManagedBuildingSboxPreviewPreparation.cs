/*
 * Result record for preparing an s&box preview, with status, message and two paths.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Genesis.Validator.Core.BuildingLibrary;

public sealed record ManagedBuildingSboxPreviewPreparation(bool Succeeded, string Code, string Message, string RequestPath, string ProjectPrefabPath);
