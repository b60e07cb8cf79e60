// A stand-in for the router, a device: the model of its ADSL line. The loop's attenuation (Hlog) and
// its quiet line noise (QLN) give each tone's SNR; training with a target margin loads each tone with
// the bits that its SNR carries above that margin.
namespace cymeDex.Router.StandIn;

public class Line
{
    public const int Tones = 256;
    private const double LoopKm = 3.0, GapDb = 9.75, DbPerBit = 3.01;

    public readonly int[] Bits = new int[Tones];
    public readonly double TargetMargin;

    public Line(double targetMargin)
    {
        TargetMargin = targetMargin;
        for (int t = 0; t < Tones; t++)
        {
            double bits = Math.Floor(Headroom(t) / DbPerBit);
            Bits[t] = bits < 2 ? 0 : (int)Math.Min(bits, 15);
        }
    }

    // Tones 0-5 carry voice, 6-31 upstream and 32-255 downstream, at 4.3125 kHz apart.
    public static IEnumerable<int> Band(bool up) => up ? Enumerable.Range(6, 26) : Enumerable.Range(32, 224);
    private static double TxPsd(bool up) => up ? -38 : -40;
    public static double Hlog(int t) => -(LoopKm * 22 * Math.Sqrt(t * 0.0043125) + 1.5);
    public static double Qln(int t) => -95 - t / 6.0;
    public static double Snr(int t) => t < 6 ? 0 : TxPsd(t < 32) + Hlog(t) - Qln(t);
    private double Headroom(int t) => Snr(t) - GapDb - TargetMargin;

    // 4000 DMT symbols a second, so each bit of a symbol is 4 Kbps.
    public int Rate(bool up) => Band(up).Sum(t => Bits[t]) * 4;
    public int MaxRate(bool up) => (int)(Band(up).Sum(t => Math.Max(0, Headroom(t) / DbPerBit)) * 4);
    public double Margin(bool up) => Band(up).Where(t => Bits[t] > 0).Average(t => Snr(t) - GapDb - DbPerBit * Bits[t]);
    public double Attenuation(bool up) => Band(up).Average(t => -Hlog(t));
    public double Power(bool up) => TxPsd(up) + 10 * Math.Log10(Band(up).Count(t => Bits[t] > 0) * 4312.5);
    public bool InShowtime => Rate(false) > 0 && Rate(true) > 0;
}
