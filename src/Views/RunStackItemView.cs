using MireVel.Models.Bd2Api;

namespace MireVel.Views;

/// <summary>
/// A run's stack item: the item body under a heading with the run's status, and the sub-status
/// beside it while one is set.
/// </summary>
public class RunStackItemView : StackItemView
{
	/// <summary>
	/// The status or sub-status the run is in.
	/// </summary>
	public static readonly BindableProperty CombinedStatusProperty = BindableProperty.Create(nameof(CombinedStatus), typeof(RunStatus), typeof(RunStackItemView));

	public static readonly BindableProperty StatusProperty = BindableProperty.Create(nameof(Status), typeof(RunStatus), typeof(RunStackItemView));

	public RunStatus CombinedStatus
	{
		get => (RunStatus)GetValue(CombinedStatusProperty);
		set => SetValue(CombinedStatusProperty, value);
	}

	public RunStatus Status
	{
		get => (RunStatus)GetValue(StatusProperty);
		set => SetValue(StatusProperty, value);
	}

	public RunStackItemView()
	{
		_header.IsVisible = true;
	}

	protected override void OnPropertyChanged(string propertyName = null)
	{
		base.OnPropertyChanged(propertyName);

		if (_string.DyIsEmptyOrMatches(propertyName, CombinedStatusProperty) || _string.DyIsEmptyOrMatches(propertyName, StatusProperty))
		{
			// For example "Picking Up" with the sub-status "Weighing" gives "Picking Up • Weighing".
			_header.Text = CombinedStatus == null || CombinedStatus.Code == Status?.Code
				? Status?.Description
				: $"{Status?.Description} • {CombinedStatus.Description}";
		}
	}
}
