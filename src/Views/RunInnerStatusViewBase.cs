/*
 * Keeps a picker and a "next" button in step with three bindable properties: the status list, the
 * selected status and the next status. Subclasses supply the concrete controls. Property changes
 * flow into the picker through OnPropertyChanged, while the picker's selection handler writes back
 * into SelectedStatus. A flag stops the picker updates made here from being written back as if the
 * user had picked them.
 */
using System.Collections;
using MireVel.Models.Bd2Api;

namespace MireVel.Views;

public abstract class RunInnerStatusViewBase : ContentView
{
    public static readonly BindableProperty StatusesSourceProperty =
        BindableProperty.Create(nameof(StatusesSource), typeof(IList), typeof(RunInnerStatusViewBase));

    /// <summary>
    /// Two-way by default, so a user's pick flows back to the bound source even when the binding
    /// sets no mode.
    /// </summary>
    public static readonly BindableProperty SelectedStatusProperty =
        BindableProperty.Create(nameof(SelectedStatus), typeof(RunStatus), typeof(RunInnerStatusViewBase),
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty NextStatusProperty =
        BindableProperty.Create(nameof(NextStatus), typeof(RunStatus), typeof(RunInnerStatusViewBase));

    public IList StatusesSource
    {
        get => (IList)GetValue(StatusesSourceProperty);
        set => SetValue(StatusesSourceProperty, value);
    }

    public RunStatus SelectedStatus
    {
        get => (RunStatus)GetValue(SelectedStatusProperty);
        set => SetValue(SelectedStatusProperty, value);
    }

    public RunStatus NextStatus
    {
        get => (RunStatus)GetValue(NextStatusProperty);
        set => SetValue(NextStatusProperty, value);
    }

    protected abstract Button NextButton { get; }

    protected abstract Picker Picker { get; }

    /// <summary>
    /// True only while this class assigns the picker's items or selection.
    /// </summary>
    private bool m_ignoreSelectedIndexChanged;

    protected void OnPickerSelectedIndexChanged(object sender, EventArgs e)
    {
        if (m_ignoreSelectedIndexChanged) return; // prevent recursion
        Log.Debug($"RunInnerStatusView.OnSelectedIndexChanged() SelectedIndex={Picker.SelectedIndex} ('{Picker.SelectedItem}')");
        // With nothing selected, SelectedItem is null and the cast yields null, which clears
        // SelectedStatus.
        SelectedStatus = (RunStatus) Picker.SelectedItem;
    }

    protected override void OnPropertyChanged(string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (_string.DyIsEmptyOrMatches(propertyName, StatusesSourceProperty))
        {
            m_ignoreSelectedIndexChanged = true; // prevent recursion
            // A new ItemsSource can reset the picker's selection, so SelectedStatus is reapplied
            // right after it.
            Picker.ItemsSource = StatusesSource;
            Picker.SelectedItem = SelectedStatus;
            m_ignoreSelectedIndexChanged = false;
        }
        if (_string.DyIsEmptyOrMatches(propertyName, SelectedStatusProperty))
        {
            m_ignoreSelectedIndexChanged = true; // prevent recursion
            Picker.SelectedItem = SelectedStatus;
            m_ignoreSelectedIndexChanged = false;
        }
        if (_string.DyIsEmptyOrMatches(propertyName, NextStatusProperty))
        {
            // With no next status, the text becomes null and the button is hidden.
            NextButton.Text = NextStatus?.Description;
            NextButton.IsVisible = NextStatus != null;
        }
    }
}
