using MireVel.Services;
using MireVel.Views;
using MireVel.ViewsModels;
using Microsoft.Maui.Controls;

namespace MireVel.Pages
{
    public partial class RunDetailsPage : ContentPage
    {
        public RunDetailsPage(int runId, AuthService? authService = null)
        {
            InitializeComponent();

            // Falls back to the registered AuthService when none is passed.
            var auth = authService ?? ServiceHelper.GetRequiredService<AuthService>();

            // Detail view (top)
            var detail = new RunDetailView();
            detail.AuthService = auth;
            detail.RunActionRequested += OnRunActionRequested;

            // Inner cartage dockets weighing view (bottom)
            var cartageView = new RunInnerCartageDocketsWeighingViewS();
            cartageView.AuthService = auth;

            // Bind both views to the same view-model to load the run details
            var vm = new RunDetailsViewModel(auth);
            detail.BindingContext = vm;
            cartageView.BindingContext = vm;

            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(360) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                },
                Children =
                {
                    detail,
                    cartageView
                }
            };
            // Only the bottom view needs a row; the detail view stays in row 0, the fixed 360-unit
            // row.
            Grid.SetRow(cartageView, 1);

            // A constructor cannot await, so the page shows at once and both views fill in through
            // their bindings when loading finishes.
            _ = vm.InitializeAsync(runId);
        }
    }
}
