using System.Linq;

namespace VelbeVel.Core;

public sealed record LutDef(string Id, string Name);

public static class Lut
{
    /// <summary>
    /// Grid resolution: 33³ = 35 937 entries.
    /// </summary>
    public const int N = 33; // rozlisenie vygenerovanej 3D tabulky
    public const float BlurFillSigma = 0.05f;

    /// <summary>
    /// Ids are the lookup keys used by ById. Names are display text.
    /// </summary>
    public static readonly LutDef[] Luts =
    [
        new("tealorange", "Teal & orange"), new("cinema", "Kino"), new("warmfilm", "Teply film"),
        new("coolmatte", "Studeny matny"), new("pastel", "Pastel"), new("vintage", "Vintage"),
        new("bwcontrast", "CB kontrast"), new("cyberpunk", "Cyberpunk"), new("sunset", "Zapad slnka"), new("forest", "Les"),
    ];

    /// <summary>Vyhlada preddefinovany LUT podla id; null ak id chyba alebo neexistuje.</summary>
    public static LutDef? ById(string? id) => id is null ? null : Luts.FirstOrDefault(l => l.Id == id);
}
