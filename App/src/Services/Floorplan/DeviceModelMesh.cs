/*
 * Immutable record for one mesh of a Base64-encoded model: its index, world transform, bounding
 * box, color and optional arrays.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace App.Services.Floorplan;

public sealed record DeviceModelMesh(
	string SourceBase64,
	int MeshIndex,
	Matrix4x4 WorldMatrix,
	Vector3 BoundsMin,
	Vector3 BoundsMax,
	string OriginalColor) {
	/// <summary>
	/// Starting as Empty rather than default lets callers enumerate it without an IsDefault check.
	/// </summary>
	public ImmutableArray<float> Weights { get; init; } = ImmutableArray<float>.Empty;

	public ImmutableArray<Matrix4x4> SourceTransforms { get; init; } = ImmutableArray<Matrix4x4>.Empty;
}
