/*
 * Asks the platform whether a small template suits a given device idiom and stack orientation.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace MireVel.DataTemplateSelectors {
	public interface IPlatformSpecifics {
		bool IsSmallTemplatePreferred(DeviceIdiom idiom, StackOrientation orientation);
	}
}
