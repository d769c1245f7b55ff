namespace BravaVex.Core.Protocol;

/// <summary>A 3D point or direction.</summary>
public readonly record struct Vec3(double X, double Y, double Z);

/// <summary>A camera viewpoint.</summary>
public sealed record CameraInfo(Vec3 Location, Vec3 Target, Vec3 Up, double LensLength,
    bool IsPerspective, double Width = 0, double Height = 0);
