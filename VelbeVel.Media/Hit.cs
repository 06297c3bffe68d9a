/*
 * Record holding a clip id, an SKRect and a rotation in degrees.
 */
using VelbeVel.Core;
using SkiaSharp;

namespace VelbeVel.Media;

public sealed record Hit(string ClipId, SKRect Rect, float RotationDeg);
