/*
 * An immutable text style pairing an identifier and name with a font, colours, stroke and size.
 */
using System.Text.Json;

namespace VelbeVel.Core;

/// <summary>
/// Record equality compares all eight values, so identical styles with different Ids are unequal.
/// </summary>
public sealed record TextPreset(
	string Id,
	string Name,
	string FontFamily,
	string Color,
	string Background,
	string Stroke,
	double StrokePx,
	double SizePx
);
