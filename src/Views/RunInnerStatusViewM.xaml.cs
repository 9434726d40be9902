/*
 * Hands the XAML-declared picker and button to the base view and makes that button move the
 * selection to NextStatus.
 */
namespace MireVel.Views;

public partial class RunInnerStatusViewM : RunInnerStatusViewBase
{
    protected override Button NextButton => _nextButton;

    protected override Picker Picker => _picker;

    public RunInnerStatusViewM()
    {
        InitializeComponent();

        NextButton.Command = new DebouncedCommand(() => SelectedStatus = NextStatus);
    }
}
