#pragma warning disable
namespace MireVel.Pages {
    
    
    public partial class RunDetailsPage : global::Microsoft.Maui.Controls.ContentPage {
        
        /// <summary>
        /// Factory for the item layout: every call builds a new status view, so no view instance is
        /// ever shared between items.
        /// </summary>
        private static object LoadDataTemplate() {
            global::MireVel.Views.RunInnerStatusViewS statusView = new global::MireVel.Views.RunInnerStatusViewS();
            statusView.SetBinding(global::MireVel.Views.RunInnerStatusViewBase.NextStatusProperty, new global::Microsoft.Maui.Controls.Binding("NextStatus"));
            // Bound to the autosave-aware status rather than the plain one, so unsaved selections
            // still show.
            statusView.SetBinding(global::MireVel.Views.RunInnerStatusViewBase.SelectedStatusProperty, new global::Microsoft.Maui.Controls.Binding("CombinedStatusWithAutosave"));
            statusView.SetBinding(global::MireVel.Views.RunInnerStatusViewBase.StatusesSourceProperty, new global::Microsoft.Maui.Controls.Binding("CombinedStatuses"));
            return statusView;
        }
    }
}
