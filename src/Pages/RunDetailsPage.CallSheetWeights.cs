using MireVel.Views;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using MireVel.DataAccess;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MireVel.Pages;

// Represents a card for enrouting, with button and action text
public class CardForEnrouting
{
    /// <summary>
    /// New cards start in the enroute state unless it is set otherwise.
    /// </summary>
    public bool isEnroute { get; set; } = true;
    public Styles styles { get; set; }
    public Button button { get; set; }
    public String actionText { get; set; }

    // Simple enum for different visual/theme modes
    public enum Styles
    {
        authorised,
        ghost,
        outline,
        destructive,
        secondary
    }
}

// Represents a single spec/weight item
public class SpecItem
{
    // List of all spec items with their target RunDetailsCallSheetViewModel
    public static List<(SpecItem specItem, RunDetailsCallSheetViewModel callSheetViewModel)>
        specDocketCallSheets =
            [];

    // Backing field for Detail
    private decimal? _detail;

    // Backing field for Label
    private string _label;

    /// <summary>
    /// Plus and minus match on the paired view model's DespatchDocketId, not on this string.
    /// </summary>
    public string DespatchDocketId { get; set; }

    // The Detail value to display
    public decimal? Detail
    {
        get
        {
            return _detail;
        }
        set
        {
            // The value is stored before the push below, so it is kept even if updating NewWeight
            // throws.
            _detail = value; // Store the detail value
            // The current label is captured when the log text is built, so a later Label change
            // does not alter this entry.
            string logLocation =
                $"SpecItem.Detail-SET('{_label}','{value}').insert"; // Build a log location for debugging
            try
            {
                _ = AppShell.LogTraceEvent($"{logLocation}",
                    TraceEventType.Verbose); // Log trace event that this property has been set

                // If callSheetViewModel is available, update its NewWeight
                if (callSheetViewModel != null) callSheetViewModel.NewWeight = value;
            }
            catch (Exception e)
            {
                // If an exception occurs, log it as an error trace event and alert the user
                _ = AppShell.Alert($"Exception occured in {logLocation}: {e.Message}");
                AppShell.LogTraceEvent($"{logLocation}: {e.Message}", TraceEventType.Error);
            }
            finally
            {
                _ = AppShell.LogTraceEvent($"{logLocation}",
                    TraceEventType.Verbose); // Log that the property-setting attempt has completed
            }
        }
    }

    // The label for this spec, with logging for debugging
    public string Label
    {
        get
        {
            string logLocation = $"SpecItem.Label-GET()";
            // ReSharper disable once RedundantAssignment
            string returnValue = string.Empty;

            try
            {
                returnValue = _label;
                _ = AppShell.LogTraceEvent($"{logLocation}.return('{returnValue}')",
                    TraceEventType.Verbose);
                return returnValue;
            }
            catch (Exception e)
            {
                _ = AppShell.Alert($"Exception in {logLocation}: {e.Message}");
                AppShell.LogTraceEvent($"{logLocation}: {e.Message}", TraceEventType.Error);
                // Rethrows after alerting, so the binding or caller still sees the exception.
                throw;
            }
            finally
            {
                _ = AppShell.LogTraceEvent(logLocation,
                    TraceEventType.Verbose);
            }
        }
        set
        {
            string logLocation = $"SpecItem.Label-SET('{value}').insert";
            try
            {
                _ = AppShell.LogTraceEvent(logLocation,
                    TraceEventType.Verbose);
                _label = value;
            }
            catch (Exception e)
            {
                _ = AppShell.Alert($"Exception in {logLocation}: {e.Message}");
                AppShell.LogTraceEvent($"{logLocation}: {e.Message}", TraceEventType.Error);
                // Rethrows after alerting, so a failed set still reaches the caller.
                throw;
            }
            finally
            {
                _ = AppShell.LogTraceEvent($"{logLocation}", TraceEventType.Verbose);
            }
        }
    }

    // The view model for the related CallSheet
    public RunDetailsCallSheetViewModel callSheetViewModel
    {
        get;
        set;
    }
}

// Value converter to check if a collection has items
public class HasItemsConverter : IValueConverter
{
    // Converts a collection to Boolean: does it have items?
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        const string logLocation = $"HasItemsConverter.Convert()";
        Boolean returnValue = false;
        try
        {
            // Only reference-type sequences match IEnumerable<object>. A List<int> or a null value
            // gives false.
            returnValue = value is IEnumerable<object> items && items.Any();
        }
        catch (Exception e)
        {
            _ = AppShell.Alert($"Exception occured in converting of {logLocation}: {e.Message}");
            AppShell.LogTraceEvent($"{logLocation} convert exception: {e.Message}",
                TraceEventType.Error);
        }
        finally
        {
            _ = AppShell.LogTraceEvent(logLocation,
                TraceEventType.Verbose);
        }

        return returnValue;
    }

    // Converting back is not supported
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        const string logLocation = $"HasItemsConverter.ConvertBack()";

        _ = AppShell.LogTraceEvent($"{logLocation}",
            TraceEventType.Verbose);
        // Returns false instead of throwing, so a two-way binding receives false.
        return false;
    }
}

// Converter for "less than" values (used for e.g. disabling a button)
public class LessThanValueConverter : IValueConverter
{
    // Returns true if value < parameter for decimals
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string logLocation =
            $"LessThanValueConverter.Convert({(!(value is null) ? value : "value=null")};{(!(parameter is null) ? parameter : "parameter is null")})";
        try
        {
            // Both values must be boxed decimals. A ConverterParameter given as a string or an int
            // fails this pattern and falls through to true.
            if (value is decimal actual && parameter is decimal threshold)
                return actual < threshold;
        }
        catch (Exception e)
        {
            _ = AppShell.Alert($"Error occured converting '{logLocation}': {e.Message}");
            AppShell.LogTraceEvent($"{logLocation} convert exception: {e.Message}",
                TraceEventType.Error);
        }
        finally
        {
            _ = AppShell.LogTraceEvent(logLocation,
                TraceEventType.Verbose);
        }

        // Default: enable button
        return true;
    }

    // Not used
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        const string logLocation = $"LessThanValueConverter.ConvertBack()";
        _ = AppShell.LogTraceEvent(logLocation,
            TraceEventType.Verbose);
        // Returns false instead of throwing, so a two-way binding receives false.
        return false;
    }
}

// Converter for styling status rows/labels depending on order status or "trip"
public class StatusRowStyleConverter : IValueConverter
{
    // Can specify which converter execution path to take:
    // - executeAsTripStatus: treats as trip status (true) or order status (false)
    // - executeAsBackgroundColour: background colour (true) or text colour (false)
    // - swapCssClass: used for CSS class naming if needed
    public bool executeAsTripStatus = false;
    public bool executeAsBackgroundColour = false;
    public string swapCssClass = "";

    // Returns display text for trip status
    private string _determineTripText(decimal tripStatus)
    {
        // Values not listed here, such as 3 to 7 or 9 to 14, show as "(Unknown)".
        switch (tripStatus)
        {
            case 0:
                return "Created";
            case 1:
                return "Approved";
            case 2:
                return "Authorised";
            case 8:
                return "Started";
            case 15:
                return "Finished";
            case 16:
                return "Nullified";
            default:
                return "(Unknown)";
        }
    }

    // Main converter: chooses outputs based on settings
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        const string logLocation = $"StatusRowStyleConverter.Convert()";
        string returnValue;
        try
        {
            // The value must be a string holding a number, for example "21". A non-string value,
            // or text that does not parse under the current culture, lands in the catch and
            // returns "failed".
            decimal statusValue = decimal.Parse((string)value);
            if (executeAsTripStatus)
            {
                // Trip rows get an empty style name, so trip status never changes the row
                // background.
                if (executeAsBackgroundColour)
                    returnValue = "";
                else
                    returnValue = _determineTripText(statusValue);
            }
            else
            {
                if (executeAsBackgroundColour)
                    switch (statusValue)
                    {
                        // Status 21 is the only order status with its own row style. It also shows
                        // as "Enroute To PoD" in text mode.
                        case 21:
                            returnValue = "successTableRow";
                            break; // Light green for at dropoff
                        default:
                            returnValue = "defaultTableRow";
                            break; // Plain otherwise
                    }
                else
                    switch (statusValue)
                    {
                        case 19:
                            returnValue = "Mark As Arrived Near Dropoff";
                            break;
                        case 20:
                            returnValue = "Enroute To Stop";
                            break;
                        case 22:
                            returnValue = "Mark As Enroute To Stop";
                            break;
                        case 21:
                            returnValue = "Enroute To PoD";
                            break;
                        case 23:
                            returnValue = "Mark As Enroute To Next Stop";
                            break;
                        case 24:
                            returnValue = "Completed";
                            break;
                        default:
                            returnValue = "Unknown";
                            break;
                    }
            }
        }
        catch (Exception e)
        {
            _ = AppShell.Alert($"Exception occured in {logLocation}: {e.Message}");
            AppShell.LogTraceEvent($"{logLocation} convert exception: {e.Message}",
                TraceEventType.Error);
            // The same "failed" text goes out in every mode, so it can show up as a label or as a
            // style class name.
            returnValue = "failed";
        }
        finally
        {
            AppShell.LogTraceEvent(logLocation,
                TraceEventType.Verbose);
        }

        return returnValue;
    }

    // Not implemented as not needed
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        const string logLocation = $"StatusRowStyleConverter.ConvertBack()";
        _ = AppShell.LogTraceEvent(logLocation,
            TraceEventType.Verbose);
        // Returns false instead of throwing, so a two-way binding receives false.
        return false;
    }
}

// The trip's view model, holding the docket call sheet rows the weight buttons act on
public class RunDetailsViewModel
{
    public ObservableCollection<RunCallSheetListViewItem> DocketCallSheetDisplayListItems { get; } = [];
}

// A docket row of the call sheet
public class RunCallSheetListViewItem
{
    public decimal Id { get; set; }
}

// The call sheet of one despatch docket and its weights
public class RunDetailsCallSheetViewModel
{
    public decimal DespatchDocketId { get; set; }
    public decimal? CurrentWeight { get; set; }
    public decimal? NewWeight { get; set; }
}

public static class _Button
{
    // The grid row the button sits in
    public static int GetParentRow(this Button button) => Grid.GetRow(button);
}

// Main trip page
public partial class RunDetailsPage : ContentPage
{
    // Router priority constant
    public static readonly decimal ROUTER_PRIORITY = 1;

    // Show weights per item
    public List<SpecItem> specsList = [];

    // Collections for tables (weights/specs)
    ObservableCollection<RunCallSheetListViewItem> _weightItems = [];

    // Item template showing the inner cartage dockets of the run
    private readonly DataTemplate _innerCartageDocketsTemplate =
        new DataTemplate(() => new RunInnerCartageDocketsViewS());

    // Trip details the weight rows read
    RunDetailsViewModel tripDetails = new();

    // Reserved for loading custom item templates if needed
    private void _loadCustomItemTemplate()
    {
        const string logLocation = $"RunDetailsPage._loadCustomItemTemplate()";
        try
        {
            StackLayout aLayout = new StackLayout();
        }
        catch (Exception e)
        {
            _ = AppShell.Alert(
                $"Exception in {logLocation}: {e.Message}");
        }
        finally
        {
            _ = AppShell.LogTraceEvent(logLocation,
                TraceEventType.Verbose);
        }
    }

    // Loads item spec templates for dynamic spec fields
    private void _loadItemSpecTemplates(ObservableCollection<SpecItem> dynamicSpecs)
    {
        string logLocation = $"RunDetailsPage._loadItemSpecTemplates()";
        try
        {
            // Only the instance list is reset. The dynamicSpecs argument is not read.
            specsList.Clear();
        }
        catch (Exception e)
        {
            _ = AppShell.Alert($"Exception in {logLocation}; {e.Message}");
            AppShell.LogTraceEvent($"{logLocation}: {e.Message}", TraceEventType.Error);
        }
        finally
        {
            _ = AppShell.LogTraceEvent(logLocation, TraceEventType.Verbose);
        }
    }

    // Action dispatcher for weight rows: O.S., plus, minus
    public void InnerWeight_Clicked(object sender, EventArgs e)
    {
        const string logLocation = $"RunDetailsPage.InnerWeight_Clicked()";
        Boolean actionSucceed = false;
        string action = "";
        decimal id = 0;
        try
        {
            if (sender is Button button)
            {
                action = button.CommandParameter.ToString();
                // Grid row numbers are one ahead of list indexes, so row 1 maps to item 0. A row
                // outside the list, or a null CommandParameter, throws, and the catch below turns
                // it into an alert.
                id = tripDetails.DocketCallSheetDisplayListItems[button.GetParentRow() - 1].Id;
                // Any other action string is ignored without a message.
                switch (action)
                {
                    case "O.S.":
                        OverShortAdjustment(id);
                        break;
                    case "plus":
                        PlusClicked(id);
                        break;
                    case "minus":
                        MinusClicked(id);
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            _ = AppShell.Alert(
                $"Error occured in {logLocation} {(actionSucceed ? $"(but succeeded in action {action})" : "")}: {exception.Message}");
        }
        finally
        {
            _ = AppShell.LogTraceEvent(logLocation, TraceEventType.Verbose);
        }
    }

    // Opens a dialog to allow over/short adjustment for the selected item
    public void OverShortAdjustment(decimal id)
    {
        const string logLocation = $"RunDetailsPage.OverShortAdjustment()";
        try
        {
            _ = AppShell.Alert(
                $"Default behaviour, OverShortAdjustment accepted with id of {id}. The item type of this item is to be determined");
        }
        catch (Exception e)
        {
            AppShell.LogTraceEvent($"{logLocation} Exception : {e.Message}", TraceEventType.Error);
        }
        finally
        {
            _ = AppShell.LogTraceEvent(logLocation, TraceEventType.Verbose);
        }
    }

    // Increment (plus) action for item spec
    public void PlusClicked(decimal id)
    {
        const string logLocation = "RunDetailsPage.PlusClicked()";
        try
        {
            var itemIncremented = false;

            // Look through specs for matching docket ID
            foreach ((SpecItem specItem, RunDetailsCallSheetViewModel callSheetViewModel) specDocketItem in SpecItem
                         .specDocketCallSheets)
                if (specDocketItem.callSheetViewModel.DespatchDocketId == id)
                {
                    // If Detail is blank, default to current weight; else, increment
                    if (specDocketItem.specItem.Detail == null)
                        specDocketItem.specItem.Detail = specDocketItem.callSheetViewModel.CurrentWeight;
                    else
                        specDocketItem.specItem.Detail = specDocketItem.specItem.Detail + (decimal)1.0;
                    itemIncremented = true;
                }

            // If the item was not found, log and alert
            if (itemIncremented == false)
            {
                string info = $"'{logLocation}': All Spec Items unable to find '{id}'.";
                AppShell.LogTraceEvent(info, TraceEventType.Information);
                _ = AppShell.Alert(info);
            }
        }
        catch (Exception e)
        {
            _ = AppShell.Alert($"Exception: in {logLocation}");
            AppShell.LogTraceEvent($"{logLocation}: Exception:{e.Message}", TraceEventType.Error);
        }
    }

    // Minus logic for item spec
    public void MinusClicked(decimal id)
    {
        const string logLocation = $"'RunDetailsPage.MinusClicked()Clicked";
        try
        {
            var itemDecremented = false;

            // Look through specs for matching docket ID
            foreach ((SpecItem specItem, RunDetailsCallSheetViewModel callSheetViewModel) specDocketItem in SpecItem
                         .specDocketCallSheets)
                if (specDocketItem.callSheetViewModel.DespatchDocketId == id)
                {
                    // If Detail is blank, default to current weight; else, decrement
                    if (specDocketItem.specItem.Detail == null)
                        specDocketItem.specItem.Detail = specDocketItem.callSheetViewModel.CurrentWeight;
                    else
                        specDocketItem.specItem.Detail = specDocketItem.specItem.Detail - (decimal)1.0;
                    itemDecremented = true;
                }

            // If not found, log and alert
            if (itemDecremented == false)
            {
                string info = $"'{logLocation}': All Spec Items unable to find '{id}'.";
                AppShell.LogTraceEvent(info, TraceEventType.Information);
                _ = AppShell.Alert(info);
            }
        }
        catch (Exception e)
        {
            // Unlike PlusClicked, a failure here is only logged and the user sees no alert.
            AppShell.LogTraceEvent($"{logLocation}: Exception:{e.Message}", TraceEventType.Error);
        }
    }
}
