using MireVel.Models;
using MireVel.Services;
using MireVel.ViewModels;
using System.Collections.Generic;

namespace MireVel.Pages;

public partial class InspectionDetailsPage : ContentPage
{
	public bool IsDriverRequested;
	public int LanguageNumber;
	public bool IsMachineLeftSideRequested;
	public bool IsMachineRightSideRequested;
	public bool IsMachineFrontSideRequested;
	public bool IsMachineRearSideRequested;
	public bool IsMachineFloorSideRequested;
	public bool IsMachineUpperSideRequested;
	public bool IsTruckLeftSideRequested;
	public bool IsTruckRightSideRequested;
	public bool IsTruckFrontSideRequested;
	public bool IsTruckRearSideRequested;
	public bool IsTruckFloorSideRequested;
	public bool IsTruckUpperSideRequested;
	public bool IsDriverLeftSideRequested;
	public bool IsDriverRightSideRequested;
	public bool IsDriverFrontSideRequested;
	public bool IsDriverRearSideRequested;
	public bool IsDriverFloorSideRequested;
	public bool IsDriverUpperSideRequested;
	public bool IsCarLeftSideRequested;
	public bool IsCarRightSideRequested;
	public bool IsCarFrontSideRequested;
	public bool IsCarRearSideRequested;
	public bool IsCarFloorSideRequested;
	public bool IsCarUpperSideRequested;
	public bool IsJLeftSideRequested;
	public bool IsJRightSideRequested;
	public bool IsJFrontSideRequested;
	public bool IsJRearSideRequested;
	public bool IsJFloorSideRequested;
	public bool IsJUpperSideRequested;

	/// <summary>
	/// Every caller of this constructor gets a compiler warning.
	/// </summary>
	[Obsolete]
	public InspectionDetailsPage(
		string inspectionType,
		string typeDetails = "",
		string operatorName = "",
		string policeNumber = "",
		string operatorId = "",
		long inspectionId = 0,
		double latitude = 0,
		double longitude = 0,
		string siteWorkCode = "",
		string originalUrl = "",
		string truckFleetNo = "",
		string trailer1FleetNo = "",
		string trailer2FleetNo = "",
		string who = "",
		bool isNewlyCreated = false,
		bool isOffline = false,
		string QuestionDefinitionId = "",
		string QuestionChecklistId = "",
		string chassisNumber = "",
		bool isMachineLeftSideRequested = false,
		bool isMachineRightSideRequested = false,
		bool isMachineFrontSideRequested = false,
		bool isMachineRearSideRequested = false,
		bool isMachineFloorSideRequested = false,
		bool isMachineUpperSideRequested = false,
		bool isTruckLeftSideRequested = false,
		bool isTruckRightSideRequested = false,
		bool isTruckFrontSideRequested = false,
		bool isTruckRearSideRequested = false,
		bool isTruckFloorSideRequested = false,
		bool isTruckUpperSideRequested = false,
		bool isDriverLeftSideRequested = false,
		bool isDriverRightSideRequested = false,
		bool isDriverFrontSideRequested = false,
		bool isDriverRearSideRequested = false,
		bool isDriverFloorSideRequested = false,
		bool isDriverUpperSideRequested = false,
		bool isCarLeftSideRequested = false,
		bool isCarRightSideRequested = false,
		bool isCarFrontSideRequested = false,
		bool isCarRearSideRequested = false,
		bool isCarFloorSideRequested = false,
		bool isCarUpperSideRequested = false,
		bool isJLeftSideRequested = false,
		bool isJRightSideRequested = false,
		bool isJFrontSideRequested = false,
		bool isJRearSideRequested = false,
		bool isJFloorSideRequested = false,
		bool isJUpperSideRequested = false,
		bool isDriverRequested = false,
		int languageNumber = 0,
		int directno = 0
		)
	{
		// Must run first so that IsLoading exists before the cancel command can use it.
		InitializeComponent();

		if (isOffline)
		{
			// Only the offline construction passes the question definition and checklist ids,
			// preceded by a literal false.
			viewmodel = new InspectionVm(operatorName, policeNumber, operatorId, inspectionId, inspectionType, typeDetails,
				latitude, longitude, siteWorkCode, originalUrl, truckFleetNo, trailer1FleetNo, trailer2FleetNo, who, isNewlyCreated,
				chassisNumber, isMachineLeftSideRequested, isMachineRightSideRequested, isMachineFrontSideRequested,
				isMachineRearSideRequested, isMachineFloorSideRequested, isMachineUpperSideRequested,
				isTruckLeftSideRequested, isTruckRightSideRequested, isTruckFrontSideRequested, isTruckRearSideRequested,
				isTruckFloorSideRequested, isTruckUpperSideRequested, isDriverLeftSideRequested,
				isDriverRightSideRequested, isDriverFrontSideRequested, isDriverRearSideRequested,
				isDriverFloorSideRequested, isDriverUpperSideRequested, isCarLeftSideRequested,
				isCarRightSideRequested, isCarFrontSideRequested, isCarRearSideRequested, isCarFloorSideRequested,
				isCarUpperSideRequested, isJLeftSideRequested, isJRightSideRequested, isJFrontSideRequested,
				isJRearSideRequested, isJFloorSideRequested, isJUpperSideRequested, isDriverRequested,
				false, QuestionDefinitionId, QuestionChecklistId, languageNumber, directno);
		}
		else
		{
			viewmodel = new InspectionVm(operatorName, policeNumber, operatorId, inspectionId, inspectionType, typeDetails,
				latitude, longitude, siteWorkCode, originalUrl, truckFleetNo, trailer1FleetNo, trailer2FleetNo, who, isNewlyCreated,
				chassisNumber, isMachineLeftSideRequested, isMachineRightSideRequested, isMachineFrontSideRequested,
				isMachineRearSideRequested, isMachineFloorSideRequested, isMachineUpperSideRequested,
				isTruckLeftSideRequested, isTruckRightSideRequested, isTruckFrontSideRequested, isTruckRearSideRequested,
				isTruckFloorSideRequested, isTruckUpperSideRequested, isDriverLeftSideRequested,
				isDriverRightSideRequested, isDriverFrontSideRequested, isDriverRearSideRequested,
				isDriverFloorSideRequested, isDriverUpperSideRequested, isCarLeftSideRequested,
				isCarRightSideRequested, isCarFrontSideRequested, isCarRearSideRequested, isCarFloorSideRequested,
				isCarUpperSideRequested, isJLeftSideRequested, isJRightSideRequested, isJFrontSideRequested,
				isJRearSideRequested, isJFloorSideRequested, isJUpperSideRequested, isDriverRequested, languageNumber, directno);
		}

		// Both fields refer to the same instance.
		inspectionVM = viewmodel;

		// The header labels bind to these properties by name.
		viewmodel.TruckFleetNo = truckFleetNo;
		viewmodel.Trailer1FleetNo = trailer1FleetNo;
		viewmodel.Trailer2FleetNo = trailer2FleetNo;
		viewmodel.TypeDetails = typeDetails;
		viewmodel.LocationName = siteWorkCode;
		viewmodel.CancelCommand = new Command(async () =>
		{
			// Every path below, including the local clear, is reached only when this check passes.
			// The handler itself shows nothing when it fails.
			if (!Utils.CheckInternetConnection())
				return;

			// Shows the exact cancel URL before any request is sent, and only when not in offline
			// mode.
			if (Utils.IsDebug && Settings.IsOfflineMode == false)
				await DisplayAlert("Debug: ", "Cancel Request: " + Settings.websrvIns +
				"api/ActionsForScan/RejectAndDeleteInspectionAndNotifyAdmin/" + viewmodel.InspectionId + "?operatorid=" + viewmodel.OperatorId, "Response");

			try
			{
				// An id of 0 means the inspection was never saved on the server, so it is cleared
				// locally under the key "0". This path runs before the confirmation prompt below,
				// so it clears without asking.
				if (viewmodel.InspectionId == 0 || Settings.IsOfflineMode)
				{
					await DeleteFinishedInspectionList(viewmodel.InspectionId.ToString());
					await Shell.Current.GoToAsync("///LoginPage");
					return;
				}

                // Copying into a new list lets the loop below assign OrgTableId without touching
                // the collection held by reasonCaseProducts.
                var productsRAType = IsJ1939Mode 
                    ? new List<MonoidaProductsVR>(reasonCaseProducts.DotNetToMonoidaProducts(@enum: ReasonCaseProductOrgTableEnum.J1939Results))
                    : new List<MonoidaProductsVR>(reasonCaseProducts.DotNetToMonoidaProducts(@enum: ReasonCaseProductOrgTableEnum.JBusResults));

                // When there are no local diagnostic results for the current mode, the rows stored
                // on the server for this inspection are used instead.
                if (productsRAType is null || productsRAType.Count == 0)
                {
                    var productsRape = await RestClient2.BdRapeFindAsync(InspectionId: viewmodel.InspectionId.ToString());

                    if (productsRape is not null && productsRape.Count > 0)
                    {
                        packageLogger.LogInformationCsv(
                            $"productsRape was fetched successfully from [BdRapeFindAsync] and count={productsRape.Count}",
							"ER-014"
                        );

                        if (!IsJ1939Mode)                            
                            productsRAType = productsRape.MonoidaBdRapeVRToMonoidaProducts(reasonCaseProducts.JBusResults);
                        else
                            productsRAType = productsRape.MonoidaBdRapeVRToMonoidaProducts(reasonCaseProducts.J1939Results);

                        // Server rows are stamped with the numeric value of the matching enum
                        // member, written as a string, so they carry the same table id as rows
                        // built locally.
                        for (int i = 0; i <= productsRAType.Count - 1; i++)
                            productsRAType[i].OrgTableId = Convert.ToString((int)(!IsJ1939Mode? ReasonCaseProductOrgTableEnum.JBusResults: ReasonCaseProductOrgTableEnum.J1939Results));
                    }
                }

                // The prompt comes after the result rows are gathered, so the server lookup above
                // has already run even when the user answers "No, return".
                var isChecked = await Application.Current.MainPage.DisplayAlert(title: "Are you sure?",
						message: "Your inspection will be cancelled and cleared from Website,\n\nDo you want to proceed?",
						accept: "Yes, proceed",
						cancel: "No, return"
				);

				if (!isChecked)
					return;

                // Runs after the user confirms and before the cancel request; if the save throws,
                // the catch below only logs it and the server cancel is never sent.
                await new ErailService().SaveReasonCaseProduct(
					inspectionId: (long)viewmodel.InspectionId,
					reference: ReasonCaseProductOrgTableEnum.JBusResults.ToString(),
					rows: productsRAType
				);

				// Show activity indicator and cancel inspection
				IsLoading.IsVisible = true;

				{
					var response = (await RestClient2.InspectionCancel
						(inspectionId: viewmodel.InspectionId, operatorIid: viewmodel.OperatorId)).hronJson(guidBag: guidBag); // Json response from cancel inspection

					if (response["Message"] == null) // If Message property does not exist, the inspection did not cancel correctly
					{
						// Hidden here because the return skips the hide further down.
						IsLoading.IsVisible = false;
						await DisplayAlert("Oops!", "The inspection was not cancelled. Please try again, or contact your admin", "Ok");
						return;
					}
				}

				IsLoading.IsVisible = false;
				await Shell.Current.GoToAsync("///LoginPage");
			}
			catch (Exception ex)
			{
				await Utils.LogTheActionForErrorAsync(
					"Cancel Inspection",
					$"Inspection: {viewmodel.InspectionId} \n" + "Error Message: " + ex.Message
				);
			}
		});
	}

	// Inspection header bound to the view model: fleet numbers, type, location and the cancel command
	private View CreateInspectionHeader()
	{
		// The bindings give only property paths, so they resolve against whatever BindingContext
		// the returned view inherits.
		var truckFleetNoLabel = new Label();
		truckFleetNoLabel.SetBinding(Label.TextProperty, nameof(InspectionVm.TruckFleetNo));

		var trailer1FleetNoLabel = new Label();
		trailer1FleetNoLabel.SetBinding(Label.TextProperty, nameof(InspectionVm.Trailer1FleetNo));

		var trailer2FleetNoLabel = new Label();
		trailer2FleetNoLabel.SetBinding(Label.TextProperty, nameof(InspectionVm.Trailer2FleetNo));

		var typeDetailsLabel = new Label();
		typeDetailsLabel.SetBinding(Label.TextProperty, nameof(InspectionVm.TypeDetails));

		var locationNameLabel = new Label();
		locationNameLabel.SetBinding(Label.TextProperty, nameof(InspectionVm.LocationName));

		var cancelButton = new Button();
		cancelButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.CancelCommand));

		return new VerticalStackLayout
		{
			Children =
			{
				truckFleetNoLabel,
				trailer1FleetNoLabel,
				trailer2FleetNoLabel,
				typeDetailsLabel,
				locationNameLabel,
				cancelButton
			}
		};
	}
}
