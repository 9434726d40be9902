namespace MireVel.Pages;

using MireVel.Controls;
using MireVel.ViewModels;
using CommunityToolkit.Maui.Converters;

public partial class DocketDetailsPage : ContentPage
{
    /// <summary>
    /// One shared converter instance serves every picker and switch; it is stateless, so sharing it
    /// across bindings is fine, and it turns the view model's read-only flag into the controls'
    /// enabled flag.
    /// </summary>
    static readonly InvertedBoolConverter InvertedBool = new();

    /// <summary>
    /// Bindings are set by path only, so they resolve against whatever BindingContext the page
    /// holds; a context that is not a DocketVm leaves them silently unbound rather than failing.
    /// </summary>
    void InitializeDocketBindings()
    {
        #region BOL paper number
        BolPaperNoControl.SetBinding(Entry.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        BolPaperNoRequiredLabel.SetBinding(IsVisibleProperty, nameof(DocketVm.IsPaperNoRequired));
        BolPaperNoContainer.SetBinding(IsVisibleProperty, nameof(DocketVm.IsPaperNoVisible));
        BolPaperNoControl.SetBinding(Entry.MaxLengthProperty, nameof(DocketVm.PaperNoMaxLength));
        BolPaperNoControl.SetBinding(NumericEntry.StepProperty, nameof(DocketVm.PaperNoStep));
        // Text is bound last, after max length and step, so the first value pushed in is already
        // subject to those limits.
        BolPaperNoControl.SetBinding(Entry.TextProperty, nameof(DocketVm.PaperNo), BindingMode.TwoWay);
        #endregion

        #region Electronic number
        BolTransControl.SetBinding(IsVisibleProperty, nameof(DocketVm.IsElectronicNoVisible));
        // One-way because the electronic number is display-only; edits in the entry never flow
        // back to the view model.
        BolTransControl.SetBinding(Entry.TextProperty, nameof(DocketVm.ElectronicNoStr), BindingMode.OneWay);
        #endregion

        #region Quantity / Kg
        QtyControl.SetBinding(Entry.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        QtyRequiredLabel.SetBinding(IsVisibleProperty, nameof(DocketVm.IsQtyRequired));
        QtyUnitsLabel.SetBinding(Label.TextProperty, nameof(DocketVm.UnitsDescription));
        QtyControl.SetBinding(NumericEntry.MaxValueProperty, nameof(DocketVm.QtyMaxValue));
        QtyControl.SetBinding(NumericEntry.StepProperty, nameof(DocketVm.QtyStep));
        // Value is bound after max value and step so an incoming quantity is checked against the
        // limits the view model set, not the control defaults.
        QtyControl.SetBinding(NumericEntry.ValueProperty, nameof(DocketVm.Quantity), BindingMode.TwoWay);
        KgControl.SetBinding(IsVisibleProperty, nameof(DocketVm.IsKgVisible));
        KgControl.SetBinding(NumericEntry.MaxValueProperty, nameof(DocketVm.KgMaxValue));
        KgControl.SetBinding(NumericEntry.ValueProperty, nameof(DocketVm.Kg), BindingMode.TwoWay);
        #endregion

        #region Source temperature
        SrcTempCControl.SetBinding(Entry.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        // The required marker and the container are bound separately, so a field can be required
        // while its container is hidden.
        SrcTempCRequiredLabel.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoRequired_SRC_TEMP_C));
        SrcTempCContainer.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoVisible_SRC_TEMP_C));
        SrcTempCControl.SetBinding(NumericEntry.MaxValueProperty, nameof(DocketVm.SrcTempCMaxValue));
        SrcTempCControl.SetBinding(NumericEntry.StepProperty, nameof(DocketVm.JoStep_SRC_TEMP_C));
        SrcTempCControl.SetBinding(NumericEntry.ValueProperty, nameof(DocketVm.Jo_SRC_TEMP_C), BindingMode.TwoWay);
        #endregion

        #region Product
        // Pickers and the switch have no read-only state, so read-only is shown by disabling them
        // through the inverted flag.
        ProductPicker.SetBinding(IsEnabledProperty, nameof(DocketVm.IsReadOnly), converter: InvertedBool);
        ProductPicker.SetBinding(IsVisibleProperty, nameof(DocketVm.IsProductVisible));
        ProductPicker.SetBinding(Picker.ItemsSourceProperty, nameof(DocketVm.Products));
        // Items are bound before the selected item so the selection can be matched against a
        // populated list.
        ProductPicker.SetBinding(Picker.SelectedItemProperty, nameof(DocketVm.Product), BindingMode.TwoWay);
        #endregion

        #region EU eligibility
        JoEuEligSwitch.SetBinding(IsEnabledProperty, nameof(DocketVm.IsReadOnly), converter: InvertedBool);
        JoEuEligContainer.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoVisible_EU_ELIG));
        JoEuEligSwitch.SetBinding(Switch.IsToggledProperty, nameof(DocketVm.Jo_EU_ELIG), BindingMode.TwoWay);
        #endregion

        #region Species
        JobOrderPicker_SPECIES.SetBinding(IsEnabledProperty, nameof(DocketVm.IsReadOnly), converter: InvertedBool);
        JoSpeciesRequiredLabel.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoRequired_SPECIES));
        JobOrderPicker_SPECIES.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoVisible_SPECIES));
        JobOrderPicker_SPECIES.SetBinding(Picker.ItemsSourceProperty, nameof(DocketVm.Jos_SPECIES));
        JobOrderPicker_SPECIES.SetBinding(Picker.SelectedItemProperty, nameof(DocketVm.Jo_SPECIES), BindingMode.TwoWay);
        #endregion

        #region Grade
        JobOrderPicker_GRADE.SetBinding(IsEnabledProperty, nameof(DocketVm.IsReadOnly), converter: InvertedBool);
        JoGradeRequiredLabel.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoRequired_GRADE));
        JobOrderPicker_GRADE.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoVisible_GRADE));
        JobOrderPicker_GRADE.SetBinding(Picker.ItemsSourceProperty, nameof(DocketVm.Jos_GRADE));
        JobOrderPicker_GRADE.SetBinding(Picker.SelectedItemProperty, nameof(DocketVm.Jo_GRADE), BindingMode.TwoWay);
        #endregion

        #region Length
        JobOrderPicker_LENGTH.SetBinding(IsEnabledProperty, nameof(DocketVm.IsReadOnly), converter: InvertedBool);
        JoLengthRequiredLabel.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoRequired_LENGTH));
        JobOrderPicker_LENGTH.SetBinding(IsVisibleProperty, nameof(DocketVm.IsJoVisible_LENGTH));
        JobOrderPicker_LENGTH.SetBinding(Picker.ItemsSourceProperty, nameof(DocketVm.Jos_LENGTH));
        JobOrderPicker_LENGTH.SetBinding(Picker.SelectedItemProperty, nameof(DocketVm.Jo_LENGTH), BindingMode.TwoWay);
        #endregion
    }
}
