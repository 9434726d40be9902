/*
 * A Map subclass with no members beyond the base map control.
 */
using Microsoft.Maui.Controls.Maps;
using Map = Microsoft.Maui.Controls.Maps.Map;

namespace MireVel.Views
{
    public class CustomMapView : Map
    {
        public CustomMapView()
        {
        }
    }
}
