namespace MireVel.Views;

public partial class LabeledPickerView : VisualElement
{
    /// <summary>
    /// Labelled picker whose properties are set through bindable properties.
    /// </summary>
    public LabeledPickerView()
    {
        InitializeComponent();
    }
}
