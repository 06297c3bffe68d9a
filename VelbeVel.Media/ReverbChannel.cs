namespace VelbeVel.Media;

/// Reverb jedneho kanala (Schroeder/Freeverb: 4 hrebenove filtre s tlmenim + 2 all-pass).
/// mix 0..1 prelina suchy a mokry signal; Reset zmaze dozvuk (po skoku v prehravani).
public sealed class ReverbChannel
{
    readonly float[][] _comb, _ap;
    readonly int[] _ci = new int[4], _ai = new int[2];
    readonly float[] _lp = new float[4];

    public ReverbChannel(int rate)
    {
        // dlzky oneskoreni z Freeverbu (pri 44,1 kHz), prepocitane na rate
        _comb = new[] { 1116, 1188, 1277, 1356 }.Select(d => new float[d * rate / 44100]).ToArray();
        _ap = new[] { 556, 441 }.Select(d => new float[d * rate / 44100]).ToArray();
    }

    public double Process(double sample, double mix)
    {
        float x = (float)sample * 0.15f, wet = 0;
        for (int i = 0; i < 4; i++)
        {
            var b = _comb[i]; float y = b[_ci[i]];
            _lp[i] = y * 0.8f + _lp[i] * 0.2f;   // tlmenie vysokych vo spatnej vazbe
            b[_ci[i]] = x + _lp[i] * 0.84f;
            _ci[i] = (_ci[i] + 1) % b.Length;
            wet += y;
        }
        for (int i = 0; i < 2; i++)
        {
            var b = _ap[i]; float y = b[_ai[i]];
            b[_ai[i]] = wet + y * 0.5f;
            wet = y - wet;
            _ai[i] = (_ai[i] + 1) % b.Length;
        }
        return sample * (1 - mix) + wet * mix;
    }

    public void Reset()
    {
        foreach (var b in _comb.Concat(_ap)) Array.Clear(b);
        Array.Clear(_lp);
    }
}
