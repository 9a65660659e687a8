namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Forwards progress values only when the whole-percent value changes.
/// </summary>
internal sealed class StepProgressReporter : IProgress<double>
{
    private readonly Action<double> _report;
    private int _lastPercent = -1;

    public StepProgressReporter(Action<double> report)
    {
        _report = report;
    }

    public void Report(double value)
    {
        // Truncates, so 0.129 and 0.121 both give 12 and only the first is forwarded; the raw
        // value, not the percent, is passed on.
        var percent = (int)(value * 100d);
        if (percent == _lastPercent)
            return;

        _lastPercent = percent;
        _report(value);
    }
}
