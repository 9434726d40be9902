namespace MireVel.Views;

/// <summary>
/// Labeled, required capable <see cref="Picker"/>.
/// </summary>
/// <example><code language="xaml">
/// &lt;Application xmlns:Views="clr-namespace:MireVel.Views"&gt;
///    &lt;Views:LabeledPickerView
///        Label="Thie is a label..."
///        ItemsSource="{Binding Items}"
///        SelectedItem="{Binding SelectedItem}"
///        IsRequired="True" /&gt;
/// &lt;/Application&gt;
/// </code>
/// </example>
public partial class LabeledPickerView
    : ContentView
{
    /// <summary>
    /// <see cref="BindableProperty"/> for Label property.
    /// </summary>
    public static readonly BindableProperty LabelProperty = BindableProperty.Create(
        "Label",
        typeof(string),
        typeof(LabeledPickerView),
        propertyChanged: null);

    /// <summary>
    /// <see cref="BindableProperty"/> for the ItemsSource property.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        "ItemsSource",
        typeof(System.Collections.IList),
        typeof(LabeledPickerView),
        propertyChanged: null);

    /// <summary>
    /// <see cref="BindableProperty"/> for SelectedItem property.
    /// </summary>
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(
        "SelectedItem",
        typeof(object),
        typeof(LabeledPickerView),
        defaultBindingMode: BindingMode.TwoWay,
        propertyChanged: null);

    /// <summary>
    /// <see cref="BindableProperty"/> for IsRequired property.
    /// </summary>
    public static readonly BindableProperty IsRequiredProperty = BindableProperty.Create(
        "IsRequired",
        typeof(bool),
        typeof(LabeledPickerView),
        propertyChanged: null);

    /// <summary>
    /// <see cref="BindableProperty"/> for IsReadOnly property.
    /// </summary>
    public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(
        "IsReadOnly",
        typeof(bool),
        typeof(LabeledPickerView),
        propertyChanged: null);



    /// <summary>
    /// Indicates to ignore picker.SelectedIndexChanged events.
    /// </summary>
    private bool _ignoreSelectedIndexChanged;
    /// <summary>
    /// Text indicating no value can be selected.  Value of false for IsRequired.  SelectedItem will be null.
    /// </summary>
    public const string NoneLabel = "(none)";



    /// <summary>
    /// Accessor for the <see cref="LabelProperty"/>.
    /// </summary>
    public string Label
    {
        get { return (string)GetValue(LabelProperty); }
        set { SetValue(LabelProperty, value); }
    }

    /// <summary>
    /// Accessor for the <see cref="ItemsSourceProperty"/>.
    /// </summary>
    public System.Collections.IList ItemsSource
    {
        get { return (System.Collections.IList)GetValue(ItemsSourceProperty); }
        set { SetValue(ItemsSourceProperty, value); }
    }

    /// <summary>
    /// Accessor for the <see cref="SelectedItemProperty"/>.
    /// </summary>
    public object SelectedItem
    {
        get { return GetValue(SelectedItemProperty); }
        set { SetValue(SelectedItemProperty, value); }
    }

    /// <summary>
    /// Accessor for the <see cref="IsRequiredProperty"/>.
    /// </summary>
    public bool IsRequired
    {
        get { return (bool)GetValue(IsRequiredProperty); }
        set { SetValue(IsRequiredProperty, value); }
    }

    /// <summary>
    /// Accessor for the <see cref="IsReadOnlyProperty"/>.
    /// </summary>
    public bool IsReadOnly
    {
        get { return (bool)GetValue(IsReadOnlyProperty); }
        set { SetValue(IsReadOnlyProperty, value); }
    }



    /// <summary>
    /// Constructor. Performs InitializeComponent.
    /// </summary>
    public LabeledPickerView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Copies the picker's selection to <see cref="SelectedItem"/>.
    /// </summary>
    /// <param name="sender"><see cref="Picker"/> instance.</param>
    /// <param name="e">Event arguments.</param>
    private void OnPickerSelectedIndexChanged(object? sender, EventArgs e)
    {
        if (this._ignoreSelectedIndexChanged)
        {
            return;
        }

        Log.Debug($"LabeledPickerView.OnSelectedIndexChanged() '{this.Label}' SelectedIndex={this._picker.SelectedIndex} ('{this._picker.SelectedItem}')");
        // Reference comparison against the NoneLabel constant: CreateItemsSource inserts this same
        // string instance, so only the inserted "(none)" entry matches, not a caller item that
        // merely has equal text.
        if (this._picker.SelectedItem == (object)NoneLabel)
        {
            // Choosing "(none)" while SelectedItem is already null leaves nothing to propagate, so
            // the picker is cleared back to no selection under the ignore flag to keep this
            // handler from running again.
            if (this.SelectedItem == null)
            {
                // Reset picker selected index to match.
                this._ignoreSelectedIndexChanged = true;
                this._picker.SelectedItem = null;
                this._ignoreSelectedIndexChanged = false;
            }
            else
            {
                // Setting null re-enters OnPropertyChanged, which pushes null back to the picker
                // and hides the caption.
                this.SelectedItem = null;
            }
        }
        else
        {
            this.SelectedItem = this._picker.SelectedItem;
        }
    }

    /// <inheritdoc/>
    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        // An empty or null property name takes every branch below, so all state is refreshed at
        // once.
        if (propertyName.DyIsEmptyOrMatches(LabelProperty))
        {
            // The caption above the list shows only once a value is chosen; the picker title
            // carries the label while nothing is selected.
            this._label.Text = this.SelectedItem == null ? null : this.Label;
            this._picker.Title = this.Label;
        }

        if (propertyName.DyIsEmptyOrMatches(ItemsSourceProperty))
        {
            // Replacing ItemsSource makes the picker raise SelectedIndexChanged, which would
            // otherwise write a reset selection back into the two-way SelectedItem before the
            // stored value is reapplied.
            this._ignoreSelectedIndexChanged = true;
            // Update picker items source (and add "empty" to top of list)
            // Then update picker selected entry.
            this._picker.ItemsSource = CreateItemsSource(this.ItemsSource, this.IsRequired);
            // Reapplies the stored selection to the new list; a null SelectedItem leaves the
            // picker without a selection, not on "(none)".
            this._picker.SelectedItem = this.SelectedItem;
            this._ignoreSelectedIndexChanged = false;
        }

        if (propertyName.DyIsEmptyOrMatches(SelectedItemProperty))
        {
            // The change came from the bound value, so the picker's resulting index event must not
            // copy it back into SelectedItem.
            this._ignoreSelectedIndexChanged = true;
            this._label.Text = this.SelectedItem == null ? null : this.Label;
            this._picker.SelectedItem = SelectedItem;
            this._ignoreSelectedIndexChanged = false;
        }

        if (propertyName.DyIsEmptyOrMatches(IsRequiredProperty))
        {
            // Toggling IsRequired adds or removes the "(none)" entry, so the list is rebuilt and
            // the selection reapplied under the same guard as an ItemsSource change.
            this._ignoreSelectedIndexChanged = true;
            this._requiredLabel.IsVisible = this.IsRequired;
            // Update picker items source (and add "empty" to top of list)
            // Then update picker selected entry.
            this._picker.ItemsSource = CreateItemsSource(this.ItemsSource, this.IsRequired);
            this._picker.SelectedItem = this.SelectedItem;
            this._ignoreSelectedIndexChanged = false;
        }

        if (propertyName.DyIsEmptyOrMatches(IsReadOnlyProperty))
        {
            // Read-only only disables the picker; SelectedItem can still be set through the
            // binding.
            this._picker.IsEnabled = !this.IsReadOnly;
        }
    }

    /// <summary>
    /// Create a new items source from <paramref name="items"/>, with <see cref="NoneLabel"/> on top when not required.
    /// </summary>
    private static System.Collections.IList? CreateItemsSource(System.Collections.IList? items, bool isRequired)
    {
        if (items == null)
        {
            return null;
        }

        // Copies the caller's list so inserting "(none)" never changes the bound collection; later
        // changes to that collection are not reflected until ItemsSource is set again.
        var list = new System.Collections.ArrayList(items);
        if (!isRequired)
        {
            // For example, items A, B with IsRequired false become "(none)", A, B, so picker index
            // 0 means no value and index 1 is A.
            list.Insert(0, NoneLabel);
        }
        // Assume is sorted already
        return list;
    }
}
