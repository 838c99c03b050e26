using System.Buffers.Binary;

namespace App.Services.Floorplan;

/// <summary>A point in model space.</summary>
internal readonly record struct ThumbnailVertex(double X, double Y, double Z);

/// <summary>The colour of a face, 0...1 per channel.</summary>
/// <param name="R">red</param>
/// <param name="G">green</param>
/// <param name="B">blue</param>
/// <param name="A">opacity</param>
internal readonly record struct ThumbnailMaterial(double R, double G, double B, double A);

/// <summary>One flat face for the renderer, with its colour and whether it's drawn from both sides.</summary>
/// <param name="A">first corner</param>
/// <param name="B">second corner</param>
/// <param name="C">third corner</param>
/// <param name="Color">its colour</param>
/// <param name="DoubleSided">whether the face is drawn from both sides</param>
internal sealed record ThumbnailTriangle(
   ThumbnailVertex A,
   ThumbnailVertex B,
   ThumbnailVertex C,
   ThumbnailMaterial Color,
   bool DoubleSided = false);
