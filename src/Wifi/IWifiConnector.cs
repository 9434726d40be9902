/*
 * Reports whether Wi-Fi is available or why it is not, and opens settings for that state.
 */
namespace MireVel.Wifi {
	public enum WifiAvailability {
		AVAILABLE,
		UNAVAILABLE_WIFI_OFF,
		UNAVAILABLE_FLIGHT_MODE_ON,
	}

	public interface IWifiConnector {
		WifiAvailability GetWifiAvailability();
		void ShowSettings(WifiAvailability availability);
	}
}
