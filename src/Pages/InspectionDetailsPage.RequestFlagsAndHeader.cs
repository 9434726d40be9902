/*
 * Declares a set of public request flags on the inspection page: per-side booleans for machine,
 * truck, driver, car and J, plus IsDriverRequested and LanguageNumber. It also builds the
 * inspection header, a vertical stack of labels bound by path to InspectionVm members with a
 * cancel button last. The header binds only paths, so it works only once an InspectionVm reaches
 * it through BindingContext.
 */
using MireVel.Models;
using MireVel.Services;
using MireVel.ViewModels;
using System.Collections.Generic;

namespace MireVel.Pages;

public partial class InspectionDetailsPage : ContentPage
{
	/// <summary>
	/// These are plain fields rather than bindable or notifying properties, so assigning one tells
	/// no binding or listener that it changed.
	/// </summary>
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

	// Inspection header bound to the view model: fleet numbers, type, location and the cancel command
	private View CreateInspectionHeader()
	{
		// The bindings give only property paths, so they resolve against whatever BindingContext
		// the returned view inherits.
		var truckFleetNoLabel = new Label();
		// Label text binds one way, so the label changes only when the view model raises a change
		// for TruckFleetNo.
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
		// The button's only binding is the command; it gets no Text in this method.
		cancelButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.CancelCommand));

		// The children appear in this order, top to bottom, with the cancel button below the
		// labels.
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
