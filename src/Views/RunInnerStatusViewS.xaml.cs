/*
 * Hands the XAML-created button and picker to the base view, and makes the button move the
 * selection to NextStatus.
 */
using Microsoft.Maui.Controls;

namespace MireVel.Views;

public partial class RunInnerStatusViewS : RunInnerStatusViewBase
{
    protected override Button NextButton => _nextButton;
    protected override Picker Picker => _picker;

    public RunInnerStatusViewS()
    {
        InitializeComponent();

        // This runs after InitializeComponent, because _nextButton is only created there.
        NextButton.Command = new DebouncedCommand(() => SelectedStatus = NextStatus);
    }
}
