using MireVel.Views;
using System.Collections.Generic;
using EFDataStore.Module;
using SharedMobile.Enum;
using static MireVel.Commons.PageNumbers;
using static MireVel.MainPage;
using static SharedMobile.Service.EvidenceTransactionalDataService;
using static SharedMobile.Service.DotNotConsolidateDataService;
using static SharedMobile.Service.DocketTransactionalDataService;
using static SharedMobile.Service.RunTable2TransactionalDataService;
using static SharedMobile.Service.RefusedPickupsTransactionalDataService;
using static MireVel.AppConstants.Commons;
using static MireVel.Commons.CarriageDocketConstants;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using System.Collections.Generic;
using MireVel.Commons;
using Microsoft.Maui.ApplicationModel;
using Permission = Microsoft.Maui.ApplicationModel.Permissions;
using NotificationService;
using static MireVel.Commons.PageNumbers;

using EFDataStore.Module;
using SharedMobile.Service;
using Newtonsoft.Json;
using Microsoft.Maui.Media;
using MireVel.Commons.BitmapHandler;
using SharedMobile.Module;
using Microsoft.Maui.Dispatching;
using WelvebexMobile.Views;
using static SharedMobile.Service.PickupsDataService;
using static SharedMobile.Service.DocketsDataService;
using static MireVel.View.ProgressiveIndicator;
using static MireVel.AppConstants.Commons;
using Microsoft.Maui.Storage;
using SharedMobile.Core.Services;
using SharedMobile.Service.Module;
using BD2.SharedMobile.Service;
using CsvHelper;
using static MireVel.Commons.SQLiteInit;
using SharedMobile.Enum;
using SharedMobile.Common.Queryable;

namespace MireVel.Pages;

public partial class RunDetailsPage : ContentPage
{
    /// <summary>
    /// Resolved from the application resources on every read, so it always reflects the current
    /// entry. A missing key or an entry of another type throws here.
    /// </summary>
    MainPageViewModel MainPageViewM => (MainPageViewModel)Application.Current.Resources["MainPageViewModel"];
    RunMainPageViewModel RunMainPageViewModel => (RunMainPageViewModel)Application.Current.Resources["RunMainPageViewModel"];
    /// <summary>
    /// Each read creates a new service instance; nothing is cached between calls.
    /// </summary>
    DotNotConsolidateDataService DotNotConsolidateDataService => _ = new DotNotConsolidateDataService();

    ProgressIndicator progressiveIndicatorPopup;

    /// <summary>
    /// Each read builds a new template, which in turn creates a new weighing view for every item it
    /// renders.
    /// </summary>
    DataTemplate RunInnerCartageDocketsWeighingTemplate => new DataTemplate(() => new RunInnerCartageDocketsWeighingViewM());

    /// <summary>
    /// Per-docket page state. The lists and search text start empty rather than null.
    /// </summary>
    public class DynamicData
    {
        public CarriageTypes CarriageType { get; set; }
        public int? Index { get; set; }
        public string? Docket { get; set; }
        public long RunId { get; set; }
        public int CustomerId { get; set; }
        public int SpecialInstructionId { get; set; }
        public List<long> FailureList { get; set; } = new();
        public List<long> ItemIdsList { get; set; } = new();
        public string SearchFieldText { get; set; } = String.Empty;
        public RunDetailsPage? RunDetailsPage { get; set; }
    }

    public RunDetailsPage()
	{
		// Must run first: it builds the XAML-declared elements the page refers to.
		InitializeComponent();
	}
}
