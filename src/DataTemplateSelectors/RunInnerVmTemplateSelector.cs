/*
 * Picks a resource key for a run's inner view models from the run's job type and sub-status, then
 * looks that key up in the resources of a weakly held page. Details and status items get a key
 * only when StatusVm is set. Dockets items get a weighing, plain or empty template. Any other
 * item, or a missing StatusVm, leaves the key null and logs an error.
 */
using System;
using Microsoft.Maui.Controls;
using MireVel.ViewModels;

namespace MireVel.DataTemplateSelectors {
	public class RunInnerVmTemplateSelector : DyDataTemplateSelector {
		/// <summary>
		/// The page is held weakly so the selector does not keep it alive; once the page is
		/// collected, Page reads as null.
		/// </summary>
		readonly WeakReference<Page> _pageRef = new WeakReference<Page>(null);
		public Page Page {
			get => _pageRef.TryGetTarget(out var page) ? page : null;
			set => _pageRef.SetTarget(value);
		}

		public RunInnerStatusVm StatusVm { get; set; }

		protected override DataTemplate OnSelectTemplate(object item) {
			string key = null;

			if (StatusVm != null) {
				// A dockets item for a cartage run whose SubStatus is null compares null to
				// "WEIGH", which is false, so it gets the plain dockets template. A dockets item
				// for any other job type gets the fixed empty template without going through
				// Select.
				if (item is RunInnerDetailsVm)
					key = StatusVm.Run.JobTypeCode == "CARTAGE" ?
						Select("cartageDetailsTemplateS", "cartageDetailsTemplateM", "cartageDetailsTemplateM") :
						Select("serviceDetailsTemplateS", "serviceDetailsTemplateM", "serviceDetailsTemplateM");
				else if (item is RunInnerStatusVm)
					key = Select("statusTemplateS", "statusTemplateM", "statusTemplateM");
				else if (item is RunInnerDocketsVm)
					if (StatusVm.Run.JobTypeCode == "CARTAGE")
						key = StatusVm.SubStatus?.Code == "WEIGH" ?
							Select("cartageDocketsWeighingTemplateS", "cartageDocketsWeighingTemplateM", "cartageDocketsWeighingTemplateM") :
							Select("cartageDocketsTemplateS", "cartageDocketsTemplateM", "cartageDocketsTemplateM");
					else
						key = "emptyTemplate";
			}

			// If the page is gone, Page is null, and without a key nothing is looked up; either way
			// template stays null, so the error is logged below.
			var template = key != null && Page?.Resources.TryGetValue(key, out var found) == true ? found as DataTemplate : null;
			if (template == null) {
				Log.Error($"RunInnerVmTemplateSelector.OnSelectTemplate() failed to find template for item '${item}' (key='${key}', Page='${Page}', StatusVm='${StatusVm}')");
			}

			return template;
		}
	}
}
