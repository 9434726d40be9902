/*
 * Splits each truck's fleet number into a leading and a trailing part and shows them in two
 * pickers, so a truck is chosen by prefix and then by suffix. When TruckSource changes, trucks are
 * grouped by prefix into a lookup that feeds the suffix picker. UpdatePickers pushes SelectedTruck
 * into both pickers, and the picker handlers rebuild a truck from both selections and write it
 * back through the two-way SelectedTruck property. A guard flag keeps the handlers quiet while the
 * code sets the pickers itself.
 */
using System.Diagnostics.CodeAnalysis;
using MireVel.Models.Bd2Api;

namespace MireVel.Views;

public partial class LabeledTruckPickerView : ContentView {
    public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(LabeledTruckPickerView));
    public static readonly BindableProperty TruckSourceProperty = BindableProperty.Create(nameof(TruckSource), typeof(IEnumerable<Truck>), typeof(LabeledTruckPickerView));

    /// <summary>
    /// Two-way by default, so a choice made in the pickers flows back to the bound source without
    /// the binding naming a mode.
    /// </summary>
    public static readonly BindableProperty SelectedTruckProperty = BindableProperty.Create(
            nameof(SelectedTruck), typeof(Truck), typeof(LabeledTruckPickerView), defaultBindingMode : BindingMode.TwoWay
    );

    public string Label {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public IEnumerable<Truck> TruckSource {
        get => (IEnumerable<Truck>)GetValue(TruckSourceProperty);
        set => SetValue(TruckSourceProperty, value);
    }

    public Truck SelectedTruck {
        get => (Truck)GetValue(SelectedTruckProperty);
        set => SetValue(SelectedTruckProperty, value);
    }

    /// <summary>
    /// Maps fleet numbers prefixes to an array of truck fleet suffixes
    /// </summary>
    private Dictionary<string, PickerItem[]> _fleetNoSuffixesByPrefixValue = [];
    private PickerItem[] _fleetNoPrefixes = Array.Empty<PickerItem>();

    /// <summary>
    /// Set while code changes a picker's ItemsSource or selection, so the SelectedIndexChanged
    /// events this raises don't overwrite SelectedTruck with a partial or cleared value.
    /// </summary>
    private bool _ignoreSelectedIndexChanged;

    public LabeledTruckPickerView() {
        InitializeComponent();
    }

    protected override void OnPropertyChanged(string propertyName = null) {
        base.OnPropertyChanged(propertyName);

        if (_string.DyIsEmptyOrMatches(propertyName, LabelProperty)) {
            _label.Text = Label;
        }

        if (_string.DyIsEmptyOrMatches(propertyName, TruckSourceProperty)) {
            // A null TruckSource gives an empty lookup. Trucks with the same leading string share
            // one suffix array, and prefixes keep the order in which they first appear.
            _fleetNoSuffixesByPrefixValue = (TruckSource ?? Array.Empty<Truck>())
                    .Select(a => Tuple.Create(_string.DyLeadingString(a.FleetNo), new PickerItem(_string.DyTrailingString(a.FleetNo))))
                    .GroupBy(a => a.Item1)
                    .ToDictionary(a => a.Key, a => a.Select(_ => _.Item2).ToArray());

            _fleetNoPrefixes = _fleetNoSuffixesByPrefixValue.Keys.Select(a => new PickerItem(a)).ToArray();
            
            UpdatePickers();
        }

        if (_string.DyIsEmptyOrMatches(propertyName, SelectedTruckProperty)) {
            UpdatePickers();
        }
    }

    private void UpdatePickers() {
        _ignoreSelectedIndexChanged = true;

        var prefixValue = SelectedTruck?.FleetNo.DyLeadingString();
        var suffixValue = SelectedTruck?.FleetNo.DyTrailingString();

        _fleetNoPrefixPicker.ItemsSource = _fleetNoPrefixes;
        // If no prefix item matches, for example when no truck is selected, the prefix picker is
        // left with no selection.
        _fleetNoPrefixPicker.SelectedItem = _fleetNoPrefixes.SingleOrDefault(a => a.Value == prefixValue);

        var suffixSource = prefixValue != null && _fleetNoSuffixesByPrefixValue.TryGetValue(prefixValue, out var value)
                ? value
                : Array.Empty<PickerItem>();

        _fleetNoSuffixPicker.ItemsSource = suffixSource;

        if (suffixSource.Length > 0) {
            _fleetNoSuffixPicker.SelectedItem = suffixSource.SingleOrDefault(a => a.Value == suffixValue);
            _fleetNoSuffixPicker.IsEnabled = true;
        } else {
            // With no suffixes the picker is cleared and disabled, so no stale suffix from another
            // prefix stays selectable.
            _fleetNoSuffixPicker.SelectedIndex = -1;
            _fleetNoSuffixPicker.IsEnabled = false;
        }

        _ignoreSelectedIndexChanged = false;
    }

    private void OnPrefixPickerSelectedIndexChanged(object sender, EventArgs e) {
        if (_ignoreSelectedIndexChanged) {
            return;
        }

        Log.Debug($"LabeledTruckPickerView.OnPrefixPickerSelectedIndexChanged() '{Label}' Item={_fleetNoPrefixPicker.SelectedItem}");

        _ignoreSelectedIndexChanged = true;

        var prefixValue = ((PickerItem)_fleetNoPrefixPicker.SelectedItem)?.Value;
        var suffixSource = prefixValue != null && _fleetNoSuffixesByPrefixValue.TryGetValue(prefixValue, out var value)
                ? value
                : Array.Empty<PickerItem>();

        _fleetNoSuffixPicker.ItemsSource = suffixSource;

        if (suffixSource.Length > 0) {
            // Picking a prefix selects its first suffix, so SelectedTruck becomes a whole truck at
            // once rather than null.
            _fleetNoSuffixPicker.SelectedIndex = 0;
            _fleetNoSuffixPicker.IsEnabled = true;
        } else {
            _fleetNoSuffixPicker.SelectedIndex = -1;
            _fleetNoSuffixPicker.IsEnabled = false;
        }

        _ignoreSelectedIndexChanged = false;
        
        // This runs after the flag is cleared. Setting SelectedTruck raises OnPropertyChanged,
        // which calls UpdatePickers again and re-syncs both pickers to the truck found.
        SelectedTruck = GetSelectedTruck();
    }

    private void OnSuffixPickerSelectedIndexChanged(object sender, EventArgs e) {
        if (_ignoreSelectedIndexChanged) {
            return;
        }

        Log.Debug($"LabeledTruckPickerView.OnSuffixPickerSelectedIndexChanged() '{Label}' Item={_fleetNoSuffixPicker.SelectedItem}");
        
        SelectedTruck = GetSelectedTruck();
    }

    private Truck? GetSelectedTruck() {
        // A null selection or value concatenates as an empty string. The lookup relies on the
        // leading and trailing parts joining back into the full fleet number.
        var fleetNo = ((PickerItem)_fleetNoPrefixPicker.SelectedItem)?.Value + ((PickerItem)_fleetNoSuffixPicker.SelectedItem)?.Value;

        // Returns null when no truck has the joined number, such as when the suffix picker is
        // empty.
        return TruckSource.SingleOrDefault(a => a.FleetNo == fleetNo);
    }

    private class PickerItem(string? value) {
        public string? Value { get; } = value;

        public override string ToString() {
            // Blank values show as "(none)" in the picker.
            return string.IsNullOrWhiteSpace(Value) ? "(none)" : Value;
        }
    }
}
