/*
 * Turns an approved legacy building validation session into a folder that can be imported into
 * s&box. LegacyValidationCompletion.Read looks through the session directories, picks the newest
 * verified session for a candidate, and maps its evidence to a status. Finish takes that session's
 * id and hash and passes them to FinishExact. FinishExact checks the session, the file hashes and
 * the approval again, runs the exporter, and only then records completion in the evidence store.
 * The exporter copies the dependencies under a per-session folder, rewrites paths inside model and
 * material text, checks texture references, adds a prefab, and builds everything in a temporary
 * folder before moving it into place.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.IO;

namespace Genesis.Validator.Core.BuildingLibrary;

internal static class LegacyValidatedBuildingExporter
{
	/// <summary>
	/// Builds the export file set in memory, keyed by output-relative path, and returns the final
	/// folder path. An existing folder whose files already match is reused as it is.
	/// </summary>
	public static string Export( string assetsRoot, string exportRoot, ValidationSessionStore.VerifiedValidationSession verified, ValidationSessionEvidence evidence )
	{
		var candidate = verified.Session.LegacyCandidate!;
		// Cuts the manifest file name off the manifest path to get the managed folder, so
		// "buildings/house/candidate.json" gives "buildings/house/".
		var folder = candidate.CandidateManifest.ResourcePath[..^"candidate.json".Length];
		// Adds the session id to the candidate id, so each accepted session exports to its own
		// target folder and prefab.
		var id = candidate.CandidateId + "-" + verified.Session.SessionId;
		var target = "genesis/validated/" + id + "/";
		var metadataNode = JsonNode.Parse( File.ReadAllText( Contained( assetsRoot, candidate.CandidateManifest.ResourcePath ) ) );
		// Refuses to export a building that still uses the neutral fallback material while texture
		// evidence is present.
		if ( metadataNode?["sboxPreparation"]?["materialPolicy"]?.GetValue<string>() == "NeutralInspectionFallback" && (metadataNode["textureEvidence"]?.AsArray().Count ?? 0) > 0 )
			throw new InvalidDataException( "Cannot finish: this house still uses the gray inspection material although texture images were supplied. Assign and review its textured material before exporting." );
		var dependencies = metadataNode?["runtimeDependencies"]?.AsArray() ?? throw new InvalidDataException( "The building has no runtime dependency list." );

		// Keys are compared without regard to case, so two dependencies that differ only in case
		// make Add throw an ArgumentException.
		var files = new Dictionary<string, byte[]>( StringComparer.OrdinalIgnoreCase );
		foreach ( JsonNode? dependency in dependencies )
		{
			var relative = dependency?.GetValue<string>() ?? "";
			// Each dependency must lie under the managed folder, because the part after the folder
			// becomes its path under the target.
			if ( !relative.StartsWith( folder, StringComparison.Ordinal ) )
				throw new InvalidDataException( "A building dependency is outside its managed folder." );
			var bytes = File.ReadAllBytes( Contained( assetsRoot, relative ) );
			// Rewrites references in model and material text to point at the target folder, so
			// "buildings/house/house.fbx" becomes "genesis/validated/<id>/house.fbx".
			if ( relative.EndsWith( ".vmdl", StringComparison.OrdinalIgnoreCase ) || relative.EndsWith( ".vmat", StringComparison.OrdinalIgnoreCase ) )
				bytes = Encoding.UTF8.GetBytes( Encoding.UTF8.GetString( bytes ).Replace( folder, target, StringComparison.Ordinal ) );
			files.Add( "Assets/" + target + relative[ folder.Length.. ], bytes );
		}
		// The source FBX, the model doc and the inspection material must each be among the copied
		// dependencies.
		foreach ( var required in new[] { candidate.SourceFbx, candidate.ModelDoc, candidate.InspectionMaterial } )
			if ( !files.ContainsKey( "Assets/" + target + required.ResourcePath[ folder.Length.. ] ) )
				throw new InvalidDataException( "A required building resource is missing from the dependency list." );
		// Runs after the rewrite, because material text and file keys both use target paths by
		// this point.
		ValidateTextures( files );

		var scale = evidence.UniformScale.Value.ToString( "R", CultureInfo.InvariantCulture );
		var importYaw = metadataNode?["sboxPreparation"]?["importRotationYawDegrees"]?.GetValue<float>() ?? 0;
		// Converts the yaw to a half-angle in radians (degrees·π/180/2). A validated yaw of 90
		// with an import yaw of 0 gives 45°, so the quaternion is 0,0,0.7071,0.7071, a 90° turn
		// about Z.
		var relativeYaw = ( evidence.OrientationYawDegrees.Value - importYaw ) * Math.PI / 360.0;
		// The quaternion is written as x,y,z,w with only z and w set, so the building turns about
		// the vertical axis only.
		var rotation = FormattableString.Invariant( $"0,0,{Math.Sin( relativeYaw ):R},{Math.Cos( relativeYaw ):R}" );
		var model = target + candidate.ModelDoc.ResourcePath[ folder.Length.. ];
		// The root object takes the session id as its guid, and the component guids are derived
		// from the export id, so exporting again gives the same prefab.
		var prefab = new JsonObject {
			["__guid"] = verified.Session.SessionId, ["__version"] = 2, ["Flags"] = 0,
			["Name"] = metadataNode?["displayName"]?.GetValue<string>() ?? candidate.CandidateId,
			["Position"] = "0,0,0", ["Rotation"] = rotation, ["Scale"] = $"{scale},{scale},{scale}", ["Tags"] = "",
			["Enabled"] = true, ["NetworkMode"] = 2,
			["Components"] = new JsonArray {
				new JsonObject { ["__type"] = "Sandbox.ModelRenderer", ["__guid"] = ComponentId( id + "renderer" ), ["__enabled"] = true, ["Model"] = model, ["Tint"] = "1,1,1,1" },
				new JsonObject { ["__type"] = "Sandbox.ModelCollider", ["__guid"] = ComponentId( id + "collider" ), ["__enabled"] = true, ["Model"] = model, ["Static"] = true },
			},
			["Children"] = new JsonArray(),
		};
		files.Add( "Assets/" + target + "building.prefab", Encoding.UTF8.GetBytes( new JsonObject { ["RootObject"] = prefab }.ToJsonString( new JsonSerializerOptions { WriteIndented = true } ) ) );
		// Session and evidence records sit outside Assets, so they are not copied into the
		// project.
		files.Add( "validation/session.json", ValidationSessionJson.Serialize( verified.Session ) );
		files.Add( "validation/evidence.json", ValidationSessionEvidenceJson.Serialize( evidence ) );
		files.Add( "IMPORT.txt", Encoding.UTF8.GetBytes(
			"Copy the contents of this folder's Assets directory into your s&box project's Assets directory.\n" +
			"Let s&box compile the imported assets, then drag " + target + "building.prefab into your scene.\n" +
			"Use the prefab to retain the validated scale and front direction. Position it on your scene's ground.\n" +
			"Exterior-validated building with static model collision. Interior layout has not been validated.\n" ) );

		Directory.CreateDirectory( exportRoot );
		var final = Contained( exportRoot, id + "-Validated" );
		// An existing folder is accepted only if every expected file is present and matches byte
		// for byte; extra files are not checked. In that case nothing is written and the same path
		// is returned.
		if ( Directory.Exists( final ) )
		{
			foreach ( var (relative, expected) in files )
			{
				var existing = Contained( final, relative );
				if ( !File.Exists( existing ) || !File.ReadAllBytes( existing ).AsSpan().SequenceEqual( expected ) )
					throw new IOException( "The export folder already exists with different or missing files. Choose another destination; no files were overwritten." );
			}
			return final;
		}
		// Stages the files in a randomly named folder under the same export root, so the final
		// folder appears in one move.
		var temporary = Contained( exportRoot, ".validator-export-" + Guid.NewGuid().ToString( "N" ) );
		Directory.CreateDirectory( temporary );
		try
		{
			foreach ( var (relative, contents) in files )
			{
				var path = Contained( temporary, relative );
				Directory.CreateDirectory( Path.GetDirectoryName( path )! );
				File.WriteAllBytes( path, contents );
			}
			// Called with the staging and final paths before the move.
			SavedBuildingOutput.Record( temporary, final );
			Directory.Move( temporary, final );
		}
		finally
		{
			// After a successful move the staging folder no longer exists, so this only removes
			// leftovers from a failed write or move.
			if ( Directory.Exists( temporary ) ) Directory.Delete( temporary, true );
		}
		return final;
	}

	/// <summary>
	/// Each Texture* "path" value in a .vmat must match a file key "Assets/" + path exactly,
	/// including case, except for the two default textures.
	/// </summary>
	internal static void ValidateTextures( IReadOnlyDictionary<string, byte[]> files )
	{
		foreach ( var material in files.Where( file => file.Key.EndsWith( ".vmat", StringComparison.OrdinalIgnoreCase ) ) )
		{
			var text = Encoding.UTF8.GetString( material.Value );
			foreach ( Match match in Regex.Matches( text, "Texture\\w+\\s+\"([^\"]+)\"" ) )
			{
				var path = match.Groups[ 1 ].Value;
				if ( path is "materials/default/default_color.tga" or "materials/default/default_rough.tga" ) continue;
				if ( !files.Keys.Contains( "Assets/" + path, StringComparer.Ordinal ) )
					throw new InvalidDataException( $"Cannot finish validation: material {material.Key} references missing texture {path}. Restore the texture and include it in the building dependencies before exporting." );
			}
		}
	}

	/// <summary>
	/// Uses the first 16 bytes of the SHA-256 of the seed as a Guid, so the same seed always gives
	/// the same component id.
	/// </summary>
	private static string ComponentId( string seed ) => new Guid( SHA256.HashData( Encoding.UTF8.GetBytes( seed ) )[ ..16 ] ).ToString( "D" );
	private static string Contained( string root, string relative )
	{
		// The trailing separator stops a sibling such as "exports2" from passing the prefix check
		// for "exports".
		var rootFull = Path.GetFullPath( root ).TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar;
		var full = Path.GetFullPath( Path.Combine( rootFull, relative ) );
		if ( !full.StartsWith( rootFull, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal ) )
			throw new InvalidDataException( "An export path escapes its folder." );
		// Walks from the full path up to the filesystem root and rejects any existing element that
		// is a reparse point.
		for ( var item = full; item is not null; item = Path.GetDirectoryName( item ) )
			if ( ( File.Exists( item ) || Directory.Exists( item ) ) && ( File.GetAttributes( item ) & FileAttributes.ReparsePoint ) != 0 )
				throw new InvalidDataException( "Export paths cannot contain symbolic links." );
		return full;
	}
}
/// <summary>
/// Reports and completes validation for legacy FBX building candidates stored under one assets
/// root.
/// </summary>
public sealed class LegacyValidationCompletion
{
	/// <summary>
	/// Status is one of "Pending", "Declined", "Approved" or "Finished"; Session is null only for
	/// "Pending".
	/// </summary>
	public sealed record State( string Status, string Message, ValidationSessionStore.VerifiedValidationSession? Session );
	private readonly string root;
	public LegacyValidationCompletion( string assetsRoot ) => root = assetsRoot;

	public State Read( string candidateId )
	{
		try
		{
			var sessions = Path.Combine( root, "gv", "validation-sessions" );
			RejectLinks( sessions );
			// A missing sessions folder means nothing has been accepted yet.
			if ( !Directory.Exists( sessions ) ) return new( "Pending", "Accept this building in s&box first.", null );
			var store = new ValidationSessionStore( root );
			ValidationSessionStore.VerifiedValidationSession? latest = null;
			foreach ( var directory in Directory.EnumerateDirectories( sessions ) )
			{
				var id = Path.GetFileName( directory );
				// Only directories named as hyphenated GUIDs count as sessions.
				if ( !Guid.TryParseExact( id, "D", out _ ) ) continue;
				var read = store.ReadVerified( id );
				if ( !read.Succeeded || read.Value?.Session.LegacyCandidate?.CandidateId != candidateId ) continue;
				// Keeps the newest session by creation time; on a tie, the one enumerated first
				// stays.
				if ( latest is null || read.Value.Session.CreatedAtUtc > latest.Session.CreatedAtUtc ) latest = read.Value;
			}
			if ( latest is null ) return new( "Pending", "Accept this building in s&box first.", null );
			// Only the manifest hash is checked here; a mismatch throws and is caught below, which
			// makes the state "Pending".
			VerifyFile( latest.Session.LegacyCandidate!.CandidateManifest );
			var evidenceStore = new ValidationSessionEvidenceStore( root );
			var evidence = evidenceStore.Read( latest );
			if ( !evidence.Succeeded ) return new( "Pending", evidence.Message, latest );
			if ( evidence.Value!.Decision != "Approved" ) return new( "Declined", "The latest validation was declined. Accept the building before finishing.", latest );
			return evidenceStore.IsLegacyValidationFinished( latest ) ? new( "Finished", "Validation is finished.", latest ) : new( "Approved", "Accepted in s&box. Click Finish Validation to complete.", latest );
		}
		catch ( Exception error ) when ( error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException )
		{
			return new( "Pending", "Validation could not be verified: " + error.Message, null );
		}
	}

	public BuildingLibraryResult<string> Finish( string candidateId, string exportRoot )
	{
		var state = Read( candidateId );
		// Finishing is allowed again after "Finished"; the exporter then reuses the matching
		// folder.
		if ( state.Session is null || state.Status is not ("Approved" or "Finished") )
			return BuildingLibraryResult<string>.Failure( "VALIDATION_NOT_APPROVED", state.Message );
		// Passes the session hash seen by Read, so FinishExact refuses if the session file changed
		// in between.
		return FinishExact( state.Session.Session.SessionId, state.Session.SessionSha256, exportRoot );
	}

	public BuildingLibraryResult<string> FinishExact( string sessionId, string expectedSessionSha256, string exportRoot )
	{
		try
		{
			// A SHA-256 hex digest is exactly 64 hex characters.
			if ( expectedSessionSha256 is null || expectedSessionSha256.Length != 64 || !expectedSessionSha256.All( Uri.IsHexDigit ) )
				throw new InvalidDataException( "The selected validation session hash is invalid." );
			var selected = new ValidationSessionStore( root ).ReadVerified( sessionId );
			if ( !selected.Succeeded || selected.Value is null )
				throw new InvalidDataException( "The selected validation session could not be verified: " + selected.Message );
			if ( !string.Equals( selected.Value.SessionSha256, expectedSessionSha256, StringComparison.OrdinalIgnoreCase ) )
				throw new InvalidDataException( "The selected validation session changed. Reopen its accepted result before saving." );
			if ( selected.Value.Session.TargetKind != "legacy-candidate" || selected.Value.Session.LegacyCandidate is not { } candidate )
				throw new InvalidDataException( "The selected validation session is not an FBX building." );
			// Checks all five recorded files by length and hash before any export.
			foreach ( var identity in new[] { candidate.CandidateManifest, candidate.SourceFbx, candidate.ModelDoc, candidate.InspectionMaterial, candidate.OrientationRecord } )
				VerifyFile( identity );
			var evidenceStore = new ValidationSessionEvidenceStore( root );
			var evidence = evidenceStore.Read( selected.Value );
			if ( !evidence.Succeeded || evidence.Value is null ) return BuildingLibraryResult<string>.Failure( "VALIDATION_FINISH_FAILED", evidence.Message );
			if ( evidence.Value.Decision != "Approved" ) return BuildingLibraryResult<string>.Failure( "VALIDATION_NOT_APPROVED", "The selected building session was not accepted in s&box." );
			// The export runs before completion is recorded. If recording fails, its failure is
			// returned even though the folder already exists, and a later retry reuses that
			// folder.
			var finalRoot = LegacyValidatedBuildingExporter.Export( root, exportRoot, selected.Value, evidence.Value );
			var recorded = evidenceStore.FinishLegacyValidation( selected.Value );
			return recorded.Succeeded ? BuildingLibraryResult<string>.Success( finalRoot, recorded.Code, "Validation finished. The s&box import folder is ready." ) : recorded;
		}
		catch ( Exception error ) when ( error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or JsonException )
		{ return BuildingLibraryResult<string>.Failure( "VALIDATION_FINISH_FAILED", error.Message ); }
	}

	private void VerifyFile( ValidationSessionFileIdentity identity )
	{
		var rootFull = Path.GetFullPath( root ).TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar;
		var full = Path.GetFullPath( Path.Combine( rootFull, identity.ResourcePath ) );
		if ( !full.StartsWith( rootFull, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal ) )
			throw new InvalidDataException( "The validated resource is outside the project." );
		RejectLinks( full );
		using var stream = File.OpenRead( full );
		// Compares the length first, then the SHA-256 hex without regard to case; either mismatch
		// counts as a change after validation.
		if ( stream.Length != identity.ByteLength || !Convert.ToHexString( SHA256.HashData( stream ) ).Equals( identity.Sha256, StringComparison.OrdinalIgnoreCase ) )
			throw new InvalidDataException( "The building changed after validation: " + identity.ResourcePath + ". Validate the changed building before finishing." );
	}

	private static void RejectLinks( string path )
	{
		// Checks the path itself and every ancestor that exists, up to the filesystem root.
		for ( var item = Path.GetFullPath( path ); item is not null; item = Path.GetDirectoryName( item ) )
			if ( ( File.Exists( item ) || Directory.Exists( item ) ) && ( File.GetAttributes( item ) & FileAttributes.ReparsePoint ) != 0 )
				throw new InvalidDataException( "Validation paths cannot contain symbolic links." );
	}
}
