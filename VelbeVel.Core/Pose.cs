namespace VelbeVel.Core;

/// <summary>Stav klipu v case (normalizovane suradnice 0..1 + zoom/uhol/opacita).</summary>
public readonly record struct Pose(double X, double Y, double Scale, double RotationDeg, double Opacity);
