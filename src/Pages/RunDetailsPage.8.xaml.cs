namespace MireVel.Pages;

using global::Microsoft.Maui.Controls;
using global::MireVel.ViewModels;
using global::MireVel.Views;

public partial class RunDetailsPage : global::Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Builds a fresh RunInnerStatusViewM per list item; bindings have no source, so each view
    /// binds to its item's BindingContext, which must expose NextStatus, CombinedStatusWithAutosave
    /// and CombinedStatuses.
    /// </summary>
    private static DataTemplate CreateInnerStatusTemplate()
    {
        return new DataTemplate(() =>
        {
            // Binding by nameof ties each path to RunInnerStatusVm members, so renaming a property
            // there updates the path instead of silently breaking it.
            var obj = new RunInnerStatusViewM();
            // obj.NextStatus=Binding("NextStatus")
            obj.SetBinding(RunInnerStatusViewBase.NextStatusProperty, new Binding(nameof(RunInnerStatusVm.NextStatus)));
            // obj.SelectedStatus=Binding("CombinedStatusWithAutosave")
            obj.SetBinding(RunInnerStatusViewBase.SelectedStatusProperty, new Binding(nameof(RunInnerStatusVm.CombinedStatusWithAutosave)));
            // obj.StatusesSource=Binding("CombinedStatuses")
            obj.SetBinding(RunInnerStatusViewBase.StatusesSourceProperty, new Binding(nameof(RunInnerStatusVm.CombinedStatuses)));
            return obj;
        });
    }
}
