/*
 * One bindable progress line: its display text and a StepState, both assigned through SetProperty.
 */
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;

namespace BrandInstaller.ViewModels;

public class ProgressStepItem : ViewModelBase
{
    private string _text = string.Empty;
    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    private StepState _state;
    public StepState State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }
}
