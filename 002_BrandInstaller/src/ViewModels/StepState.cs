/*
 * Enumerates four states, with Pending as the default zero value.
 */
namespace BrandInstaller.ViewModels;

public enum StepState
{
    Pending,
    InProgress,
    Completed,
    Failed
}
