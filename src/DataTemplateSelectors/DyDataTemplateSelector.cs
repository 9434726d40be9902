/*
 * A MAUI template selector that remembers the container it last chose templates for. While its
 * view is shown, it listens to the global view model and re-applies itself when Orientation or
 * Theme changes. Subclasses make the per-item choice in the one-argument OnSelectTemplate, and
 * they can call Select to choose among small, medium and large values for the current idiom and
 * orientation. Calls to OnAppearing and OnDisappearing must come in pairs: the first subscribes to
 * GlobalVm.Instance.PropertyChanged and the second unsubscribes. Rebind clears the binding
 * contexts under the container, then sets the selector off and on again so the layout builds its
 * items anew.
 */
using System;
using System.ComponentModel;

using MireVel.ViewModels;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace MireVel.DataTemplateSelectors
{
    public abstract class DyDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// The container MAUI last passed in, which Rebind acts on; until a template has been
        /// selected it stays null, and Rebind then does nothing.
        /// </summary>
        private BindableObject _container = null;
        private bool _visible = false;
        /// <summary>
        /// Appear calls minus disappear calls, floored at zero; it is only written to the log.
        /// </summary>
        private int _count = 0;

        protected abstract DataTemplate OnSelectTemplate(object item);

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // A different container is only logged, and the new one then replaces the old, so
            // Rebind always targets the most recent container.
            if (_container != null && _container != container)
            {
                Log.Warn($"DyDataTemplateSelector.OnSelectTemplate(): container changed!");
            }
            _container = container;
            return OnSelectTemplate(item);
        }

        public void OnAppearing()
        {
            _count++;
            Log.Debug($"<!> DyDataTemplateSelector.OnAppearing() count={_count}");
            // Without this flag, a second OnAppearing before OnDisappearing would add the handler
            // twice, and each change would then rebind twice.
            if (_visible)
            {
                Log.Error("DyDataTemplateSelector already visible");
                return;
            }
            GlobalVm.Instance.PropertyChanged += OnGlobalVmPropertyChanged;
            _visible = true;
        }

        public void OnDisappearing()
        {
            _count = Math.Max(_count - 1, 0);
            Log.Debug($"<!> DyDataTemplateSelector.OnDisappearing() count={_count}");
            // An unmatched OnDisappearing returns here, so it never removes a handler it did not
            // add.
            if (!_visible)
            {
                Log.Error("DyDataTemplateSelector already invisible");
                return;
            }
            // The shared GlobalVm instance holds a reference to this selector through the handler
            // until it is removed, and it would go on rebinding a page that is no longer shown.
            GlobalVm.Instance.PropertyChanged -= OnGlobalVmPropertyChanged;
            _visible = false;
        }

        private void OnGlobalVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The changed property name is checked against Orientation and Theme through
            // _string.DyIsEmptyOrEquals; no other property leads to a rebind.
            if (_string.DyIsEmptyOrEquals(e.PropertyName, nameof(GlobalVm.Orientation)) || _string.DyIsEmptyOrEquals(e.PropertyName, nameof(GlobalVm.Theme)))
            {
                Log.Debug($"DyDataTemplateSelector.OnGlobalVmPropertyChanged() rebinding (e.PropertyName='{e.PropertyName}')");
                Rebind();
            }
        }

        public void Rebind()
        {
            Log.Debug($"DyDataTemplateSelector.Rebind() Rebinding...");

            if (_container != null)
            {
                Unbind(new BindableObject[] { _container });
                // Setting a bindable property to the value it already has raises no change, so the
                // null step is needed for the second assignment to count as a change.
                BindableLayout.SetItemTemplateSelector(_container, null);
                BindableLayout.SetItemTemplateSelector(_container, this);
            }

            Log.Debug($"DyDataTemplateSelector.Rebind() ...Rebound");
        }

        /// <summary>
        /// Works depth first: for each object that is a layout, its children are cleared before its
        /// own BindingContext is set to null. For example, a Grid holding two Labels clears both
        /// Labels and then the Grid.
        /// </summary>
        private static void Unbind(System.Collections.Generic.IEnumerable<BindableObject> bos)
        {
            foreach (var bo in bos)
            {
                if (bo is ILayoutController lc)
                {
                    Unbind(lc.Children);
                }
                bo.BindingContext = null;
            }
        }

        /// <summary>
        /// Returns one of the three values the caller passes. Phone: s when small or vertical, else
        /// m. Tablet vertical: s when small or AppSettings asks for small templates, else m. Tablet
        /// horizontal: s when small, else l. Desktop: s when small, else l.
        /// </summary>
        protected static string Select(string s, string m, string l)
        {
            // When DependencyService resolves no IPlatformSpecifics, the null-conditional call and
            // ?? leave small as false.
            bool small = DependencyService.Get<IPlatformSpecifics>()?.IsSmallTemplatePreferred(DeviceInfo.Idiom, GlobalVm.Instance.Orientation) ?? false;

            if (DeviceInfo.Idiom == DeviceIdiom.Phone)
            {
                if (small || GlobalVm.Instance.Orientation == StackOrientation.Vertical)
                {
                    return s;
                }
                else
                {
                    return m;
                }
            }

            if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
            {
                if (GlobalVm.Instance.Orientation == StackOrientation.Vertical)
                {
                    if (small || AppSettings.Instance.UseSmallTemplatesOnVerticalTablets)
                    {
                        return s;
                    }
                    else
                    {
                        return m;
                    }
                }
                else
                {
                    if (small)
                    {
                        return s;
                    }
                    else
                    {
                        return l;
                    }
                }
            }

            if (DeviceInfo.Idiom == DeviceIdiom.Desktop)
            {
                if (small)
                {
                    return s;
                }
                else
                {
                    return l;
                }
            }

            // Any idiom other than Phone, Tablet or Desktop throws, so subclasses cannot call
            // Select on those devices.
            throw new NotSupportedException($"Unsupported idiom '{DeviceInfo.Idiom}'");
        }
    }
}
