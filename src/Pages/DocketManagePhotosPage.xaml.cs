/*
 * A page that is built only through Show, which sets the photo view model as its binding context;
 * its appear and disappear handlers call that view model between checkpoint logs.
 */
using System;
using MireVel.ViewModels;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;

namespace MireVel.Pages;

public partial class DocketManagePhotosPage : ContentPage
{
    private DocketManagePhotosPage()
    {
        InitializeComponent();
    }

    public static DocketManagePhotosPage Show(DocketPhotosVm vm)
    {
        return new DocketManagePhotosPage
        {
            BindingContext = vm
        };
    }

    protected async override void OnAppearing()
    {
        Log.SetCheckpoint($"{nameof(DocketManagePhotosPage)}.OnAppearing() 1");
        base.OnAppearing();

        MemoryHelper.OnAppearing(this);

        // The cast throws if the binding context is not a DocketPhotosVm; the second checkpoint is
        // logged only after the awaited load finishes.
        await ((DocketPhotosVm)BindingContext).OnManagePhotosAppearingAsync();

        Log.SetCheckpoint($"{nameof(DocketManagePhotosPage)}.OnAppearing() 2");
    }

    protected override void OnDisappearing()
    {
        Log.SetCheckpoint($"{nameof(DocketManagePhotosPage)}.OnDisappearing() 1");

        ((DocketPhotosVm)BindingContext).OnManagePhotosDisappearing();

        base.OnDisappearing();
        // Clears the checkpoint once the page is gone.
        Log.SetCheckpoint(null);
    }
}
