/*
 * Gives view models a shared base that raises property-change notifications and forwards
 * navigation, alerts and action sheets to the application's main page, logging each call. The
 * navigation and dialog helpers read Application.Current.MainPage at call time, so they work only
 * once a main page exists. Two static helpers build " • "-joined display strings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace MireVel.ViewModels {
	public abstract class VmBase : INotifyPropertyChanged {

		#region Private Methods

		Page MainPage {
			get {
				// Read on every access, so a replaced main page is picked up by later calls.
				return Application.Current.MainPage;
			}
		}

		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		protected void SetProperty<TItem> (ref TItem receiver, TItem value, Action onUpdated = null, 
			[CallerMemberName] string propertyName = null) {
			// Equal values raise no event and skip onUpdated, which runs after assignment but
			// before PropertyChanged fires.
			if (!EqualityComparer<TItem>.Default.Equals (receiver, value)) {
				receiver = value;
				onUpdated?.Invoke ();
				PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
			}
		}

		/// <summary>
		/// Raises the event unconditionally, for properties without a backing field passed to
		/// SetProperty.
		/// </summary>
		protected void InvokePropertyChanged ([CallerMemberName] string propertyName = null) {
			PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
		}

		#endregion

		public Task PushAsync (Page page) {
			Log.Debug ($"VmBase.PushAsync() {nameof (page)}={page}");
			return MainPage.Navigation.PushAsync (page);
		}

		public Task<Page> PopAsync () {
			Log.Debug ("VmBase.PopAsync()");
			return MainPage.Navigation.PopAsync ();
		}

		public Task PopToRootAsync () {
			Log.Debug ("VmBase.PopToRootAsync()");
			return MainPage.Navigation.PopToRootAsync ();
		}

		public Task PushModalAsync (Page page) {
			Log.Debug ($"VmBase.PushModalAsync() {nameof (page)}={page}");
			return MainPage.Navigation.PushModalAsync (page);
		}

		public Task<Page> PopModalAsync () {
			Log.Debug ("VmBase.PopModalAsync()");
			return MainPage.Navigation.PopModalAsync ();
		}

		public Task DisplayAlertAsync (string title, string message, string cancel) {
			Log.Debug ("VmBase.DisplayAlertAsync()");
			return MainPage.DisplayAlert (title, message, cancel);
		}

		public Task<bool> DisplayAlertAsync (string title, string message, string accept, string cancel) {
			Log.Debug ("VmBase.DisplayAlertAsync()");
			return MainPage.DisplayAlert (title, message, accept, cancel);
		}

		public Task<string> DisplayActionSheetAsync (string title, string cancel, string destruction, params string [] buttons) {
			Log.Debug ("VmBase.DisplayActionSheetAsync()");
			return MainPage.DisplayActionSheet (title, cancel, destruction, buttons);
		}

		public static string FormatTruckConfiguration (string truckFleetNo, string trailer1FleetNo, string trailer2FleetNo) {
			// Blank trailers become "❌" so they keep their place, while a blank truck number is
			// dropped by ToBulletedString; ("T1", "", "B2") gives "T1 • ❌ • B2".
			return ToBulletedString (truckFleetNo,
				string.IsNullOrWhiteSpace(trailer1FleetNo) ? "❌" : trailer1FleetNo,
				string.IsNullOrWhiteSpace (trailer2FleetNo) ? "❌" : trailer2FleetNo);
		}

		public static string ToBulletedString (params string [] args) {
			// Null or whitespace entries are filtered out, so separators never double up;
			// all-blank input yields an empty string.
			return string.Join (" • ", args.Where (a => !string.IsNullOrWhiteSpace(a)));
		}
	}
}
