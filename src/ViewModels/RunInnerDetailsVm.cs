/*
 * Exposes one run's details for display. Most properties read straight through to Run, while
 * product-based ones use the product looked up in InitFromModel. The map commands exist only after
 * OnRunDetailsAppearing has run. When the model changes, InitFromModel finds the product again and
 * raises a change for every property at once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MireVel.Models;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using Microsoft.Maui.Controls;
namespace MireVel.ViewModels
{
	public class RunInnerDetailsVm : RunInnerVmBase
	{
		public ICommand OpenPickupMapCommand
		{
			get => _openPickupMapCommand;
			private set => SetProperty(ref _openPickupMapCommand, value);
		}
		
		public ICommand OpenDropoffMapCommand
		{
			get => _openDropoffMapCommand;
			private set => SetProperty(ref _openDropoffMapCommand, value);
		}

		private ICommand _openPickupMapCommand;
		private ICommand _openDropoffMapCommand;
		/// <summary>
		/// Null when no product matches Run.ProductId; ProductName then shows "Empty" and
		/// IsDangerousGoods is false.
		/// </summary>
		private Product _product;

		public string TruckConfiguration => FormatTruckConfiguration(Run.TruckFleetNo, Run.Trailer1FleetNo, Run.Trailer2FleetNo);

		
		public string ProductName => _product?.Name ?? "Empty";
		
		/// <summary>
		/// Groups thousands and keeps up to three decimals, so 12345.5 becomes "12,345.5" in a
		/// culture using comma and point. Because every digit is optional, 0 formats as an empty
		/// string, just like a missing quantity.
		/// </summary>
		public string QuantityStr => Run.DispatchQty?.ToString("###,###,###,###.###") ?? string.Empty;
		
		public string DispatchUnitsDescription => Product.GetUnitsDescription(_product, Run.DispatchUnitsCode);
		
		public string DocketUnitsDescription => Product.GetUnitsDescription(_product, Run.DocketUnitsCode);
		
		public string CrewName => Run.CrewName;
		
		public DateTimeOffset Start => Run.Start;
		
		public DateTimeOffset Pickup => Run.Pickup;
		
		public string PickupName => Run.PickupName;
		
		public string PickupAddress => Run.PickupAddress;
		
		public string PickupNotes => Run.PickupNotes;
		
		public DateTimeOffset? Dropoff => Run.DropoffStart;
		
		public string DropoffName => Run.DropoffName;
		
		public string DropoffAddress => Run.DropoffAddress;
		
		public string DropoffNotes => Run.DropoffNotes;
		
		public string Notes => Run.Notes;
		
		public bool IsWeightRequired => Run.RequireDocketKg;
		
		public bool IsDangerousGoods => _product?.IsDangerousGoods ?? false;

		/// <summary>
		/// Each visibility flag hides its field when the text is null, empty or only whitespace.
		/// </summary>
		public bool IsPickupAddressVisible => !string.IsNullOrWhiteSpace(PickupAddress);
		public bool IsPickupNotesVisible => !string.IsNullOrWhiteSpace(PickupNotes);
		public bool IsDropoffAddressVisible => !string.IsNullOrWhiteSpace(DropoffAddress);
		public bool IsDropoffNotesVisible => !string.IsNullOrWhiteSpace(DropoffNotes);
		public bool IsNotesVisible => !string.IsNullOrWhiteSpace(Notes);
		
		public RunInnerDetailsVm(RunVm runVm)
			: base(runVm)
		{
			
		}
		
		public override void InitFromModel()
		{
			Log.Debug("RunInnerDetailsVm.InitFromModel()");
			// SingleOrDefault yields null when nothing matches, but throws if more than one
			// product has the id.
			_product = Run.Products.SingleOrDefault(a => a.Id == Run.ProductId);
			// An empty property name signals that all properties changed, so bindings refresh
			// every value read through Run.
			InvokePropertyChanged(string.Empty);
		}

		public override void OnRunDetailsAppearing()
		{
			// The commands are recreated on each appearance, and SetProperty raises the change so
			// bindings pick up the new instances.
			OpenPickupMapCommand = new DebouncedCommand(() => OpenPickupMapAsync());
			OpenDropoffMapCommand = new DebouncedCommand(() => OpenDropoffMapAsync());
		}
		
		private async Task OpenPickupMapAsync()
		{
			// The map gets a pickup marker and a pickup access marker, both built from the run.
			var markers = new[]
			{
				OtherMarker.CreatePickupMarker(Run),
				OtherMarker.CreatePickupAccessMarker(Run)
			};
			await PushAsync(new MapPage("Pickup Location", false, markers));
		}
		
		private async Task OpenDropoffMapAsync()
		{
			var markers = new[]
			{
				OtherMarker.CreateDropoffMarker(Run),
				OtherMarker.CreateDropoffAccessMarker(Run)
			};
			await PushAsync(new MapPage("Dropoff Location", false, markers));
		}
	}
}
