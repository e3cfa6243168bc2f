// Stand-in for the Perseus settings of the host: the histogram tails that the host's configuration sets.
namespace Maps.Common.PerseusBase.Settings
{
    public interface IHistogramSettings
    {
        double BlackTailPercent { get; }
        double WhiteTailPercent { get; }
    }

    public class HistogramSettings : IHistogramSettings
    {
        public double BlackTailPercent { get; set; }
        public double WhiteTailPercent { get; set; }
    }
}
