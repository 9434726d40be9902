/*
 * Chooses the template for stack list items by item type: dates, recurrences, cartage or service
 * runs, and a fallback for anything else. It looks the chosen key up in the resources of a weakly
 * held page and logs when no template comes back.
 */
using System;
using Microsoft.Maui.Controls;
using MireVel.ViewModels;

namespace MireVel.DataTemplateSelectors {
	public class StackItemTemplateSelector : DyDataTemplateSelector {
		readonly WeakReference<Page> _pageRef = new WeakReference<Page>(null);
		public Page Page {
			get => _pageRef.TryGetTarget(out var page) ? page : null;
			set => _pageRef.SetTarget(value);
		}

		protected override DataTemplate OnSelectTemplate(object item) {
			string key;
			if (item is DateTime)
				key = "dateTemplate";
			else if (item is RunRecurrenceVm)
				key = "recurrenceCartageTemplate";
			else
				switch (item) {
					case RunVm runVm:
						// Only cartage runs go through Select; any other job type, including a
						// null code, uses the single service template.
						key = runVm.Run.JobTypeCode == "CARTAGE" ?
							Select("cartageTemplateS", "cartageTemplateM", "cartageTemplateM") :
							"serviceTemplate";
						break;

					default:
						key = Select("viewTemplateS", "viewTemplateM", "viewTemplateM");
						break;
				}

			var template = Page?.Resources[key] as DataTemplate;
			if (template == null) {
				Log.Error($"StackItemTemplateSelector.OnSelectTemplate() failed to find template for item '${item}' (key='${key}', Page='${Page}')");
			}

			return template;
		}
	}
}
