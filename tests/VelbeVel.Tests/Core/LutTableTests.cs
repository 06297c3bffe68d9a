/*
 * Checks parsing of .cube LUT text and sampling of the resulting table. It uses a 2×2×2 LUT that
 * swaps red and blue, and a 17-point identity table.
 */
using VelbeVel.Core;

namespace VelbeVel.Tests.Core;

public class LutTableTests
{
    [Fact]
    public void ParseCubeReadsRedFastestAndRejectsBadFiles()
    {
        // 2×2×2: vystup = vstup s vymenenym R a B; riadky idu red najrychlejsie
        var rows = new List<string> { "# komentar", "TITLE \"swap\"", "LUT_3D_SIZE 2", "DOMAIN_MIN 0 0 0" };
        // The loops run blue, green, red from outside in, so red changes fastest. Each row writes
        // its indices as b g r, which swaps R and B.
        for (int b = 0; b < 2; b++) for (int g = 0; g < 2; g++) for (int r = 0; r < 2; r++) rows.Add($"{b} {g} {r}");
        var lut = LutTable.ParseCube(string.Join("\r\n", rows));
        Assert.Equal(2, lut.N);
        Assert.Equal((0f, 0f, 1f), lut.Sample(1, 0, 0));
        Assert.Equal((1f, 1f, 0f), lut.Sample(0, 1, 1));
        var (r2, g2, b2) = lut.Sample(1, 0, 0, 0.5f);
        // A fourth argument of 0.5 lands halfway between the input (1, 0, 0) and the LUT output
        // (0, 0, 1).
        Assert.Equal((0.5f, 0f, 0.5f), (r2, g2, b2));

        Assert.Throws<InvalidDataException>(() => LutTable.ParseCube("LUT_3D_SIZE 2\n0 0 0\n1 1 1"));
        Assert.Throws<InvalidDataException>(() => LutTable.ParseCube("0 0 0\n1 1 1"));
        Assert.Throws<InvalidDataException>(() => LutTable.ParseCube("LUT_1D_SIZE 2\n0 0 0\n1 1 1"));
        Assert.Throws<ArgumentException>(() => new LutTable(new byte[3], 2));
    }

    [Fact]
    public void IdentityKeepsColors()
    {
        var id = LutTable.Identity(17);
        var (r, g, b) = id.Sample(0.2f, 0.55f, 0.9f);
        Assert.Equal(0.2f, r, 2); Assert.Equal(0.55f, g, 2); Assert.Equal(0.9f, b, 2);
        Assert.Equal((1f, 1f, 1f), id.Sample(1, 1, 1));
    }
}
