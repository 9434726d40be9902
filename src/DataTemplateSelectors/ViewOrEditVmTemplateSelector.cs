/*
 * Gives a view model that implements IViewOrEditVm an edit or a view template according to
 * CanEdit, and resolves the key from a weakly held page's resources.
 */
using System;
using Microsoft.Maui.Controls;
using MireVel.ViewModels;

namespace MireVel.DataTemplateSelectors {
	public class ViewOrEditVmTemplateSelector : DyDataTemplateSelector {
		readonly WeakReference<Page> _pageRef = new WeakReference<Page>(null);
		public Page Page {
			get => _pageRef.TryGetTarget(out var page) ? page : null;
			set => _pageRef.SetTarget(value);
		}

		protected override DataTemplate OnSelectTemplate(object item) {
			// An item that is not IViewOrEditVm gets a null key, so no template is looked up.
			var key = item is not IViewOrEditVm viewOrEditVm ? null :
				viewOrEditVm.CanEdit ?
					Select("editTemplateS", "editTemplateM", "editTemplateM") :
					Select("viewTemplateS", "viewTemplateM", "viewTemplateM");

			// TryGetValue avoids an exception when the key is missing. A resource that is found
			// but is not a DataTemplate also yields null and is logged.
			var template = key != null && Page?.Resources.TryGetValue(key, out var found) == true ? found as DataTemplate : null;
			if (template == null) {
				Log.Error($"ViewOrEditVmTemplateSelector.OnSelectTemplate() failed to find template for item '${item}' (key='${key}', Page='${Page}')");
			}

			return template;
		}
	}
}
