namespace BrandInstaller.Services.Interfaces;

/// <summary>
///     Progress report emitted by install and update pipelines while working through their steps.
///     Consumed by the wizard progress page to update the progress bar and step states.
/// </summary>
/// <param name="Percentage">Overall progress of the current pipeline in the range 0-100.</param>
/// <param name="StatusText">Human-readable description of the step that is currently executed.</param>
/// <param name="StepIndex">
///     Zero-based index of the step (corresponds to entries of the configured progress steps).
///     Negative (default -1) when Percentage marks progress inside a long-running step instead
///     of a step boundary.
/// </param>
/// <param name="IsComplete">True when the step denoted by StepIndex has just finished.</param>
/// <param name="Indeterminate">
///     True when the current step/operation reports no granular progress; the UI shows an endless
///     animation instead of a fixed progress bar and may show a "please wait" note after a while.
/// </param>
public record InstallProgress(
    int Percentage,
    string StatusText,
    int StepIndex = -1,
    bool IsComplete = false,
    bool Indeterminate = false);
