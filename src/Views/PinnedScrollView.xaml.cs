/*
 * A text view that keeps its scroll view at the bottom while pinned. Each scroll reports its
 * offset out through ScrollY and sets IsPinned when the offset is near the end. A change to
 * IsPinned or Text copies the text into _text and, while pinned, queues a scroll to the end.
 */
using MireVel.ViewModels;
namespace MireVel.Views;

public partial class PinnedScrollView : ContentView
{
    public static readonly BindableProperty IsPinnedProperty = BindableProperty.Create(nameof(IsPinned), typeof(bool), typeof(PinnedScrollView));
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(PinnedScrollView));
    /// <summary>
    /// OneWayToSource pushes the scroll offset out to the binding rather than reading it in.
    /// </summary>
    public static readonly BindableProperty ScrollYProperty = BindableProperty.Create(nameof(ScrollY), typeof(double), typeof(PinnedScrollView), defaultBindingMode: BindingMode.OneWayToSource);
    public bool IsPinned { get => (bool)GetValue(IsPinnedProperty); set => SetValue(IsPinnedProperty, value); }
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public double ScrollY { get => (double)GetValue(ScrollYProperty); set => SetValue(ScrollYProperty, value); }

    /// <summary>
    /// Distance from the bottom within which the view still counts as pinned.
    /// </summary>
    private const double _PinThreshold = 15;

    public PinnedScrollView()
    {
        InitializeComponent();
    }

    void OnScrolled(object sender, ScrolledEventArgs e)
    {
        ScrollY = e.ScrollY;
        if (sender is ScrollView scrollView)
        {
            var over = scrollView.Content.Height - scrollView.Height;
            // For content 1000 tall in a 400 viewport, over is 600, so pinned means ScrollY above
            // 585.
            IsPinned = e.ScrollY > (over - _PinThreshold);
        }
    }

    protected override void OnPropertyChanged(string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (_string.DyIsEmptyOrMatches(propertyName, IsPinnedProperty) && IsPinned)
        {
            App.BeginInvokeOnMainThread(() => _scrollView.ScrollToAsync(_text, ScrollToPosition.End, false));
        }
        if (_string.DyIsEmptyOrMatches(propertyName, TextProperty))
        {
            // The text is set before the queued scroll runs, so the scroll targets the end of the
            // new text.
            _text.Text = Text;
            if (IsPinned)
            {
                App.BeginInvokeOnMainThread(() => _scrollView.ScrollToAsync(_text, ScrollToPosition.End, false));
            }
        }
    }
}
