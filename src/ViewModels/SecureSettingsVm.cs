/*
 * Single shared view model that mirrors the persisted SecureSettings, loaded once in the private
 * constructor, and saves every change back. An override tenant code, when set, pins TenantCode:
 * changing it can replace the tenant and clear the user and session, and setting a different
 * tenant code throws. Truck choices are kept per tenant and user under a decorated key.
 */
using MireVel.Models;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels
{
	public class SecureSettingsVm : VmBase, UserSession.IProvider
	{
		private readonly SecureSettings _settings;
		private string _overrideTenantCode;
		private string _tenantCode;
		private string _usernameAndClusterAlias;
		private DateTimeOffset? _lastHeartbeat;
		private UserSession _session;

		public string OverrideTenantCode
		{
			get => _overrideTenantCode;
			set => SetProperty(ref _overrideTenantCode, value != null ? _string.DyToNull(value.Trim()) : null, () =>
			{
				_settings.OverrideTenantCode = _overrideTenantCode;
				_settings.SaveAsync().Wait();
				// The comparison ignores case. For example, with tenant "ABC", an override of
				// "abc" keeps the user and session, while "XYZ" becomes the tenant and clears the
				// user and session.
				if (_overrideTenantCode?.ToUpper() != TenantCode?.ToUpper())
				{
					TenantCode = _overrideTenantCode;
					UsernameAndClusterAlias = null;
					Session = null;
				}
				InvokePropertyChanged(nameof(ClientDetails));
				InvokePropertyChanged(nameof(CanSetTenantCode));
			});
		}

		public string ClientDetails => ToBulletedString(
			OverrideTenantCode,
			$"Blue Direct {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version} 🦑 © Lordatro Transport Ltd");

		public bool CanSetTenantCode => string.IsNullOrWhiteSpace(OverrideTenantCode);

		public string TenantCode
		{
			get => _tenantCode;
			set
			{
				value = value != null ? _string.DyToNull(value.Trim()) : null;
				// While an override is set, only a value equal to it, ignoring case, is accepted;
				// anything else throws before the field changes.
				if (!CanSetTenantCode)
				{
					if (value?.ToUpper() != OverrideTenantCode?.ToUpper())
					{
						throw new InvalidOperationException();
					}
				}
				SetProperty(ref _tenantCode, value, async () =>
				{
					_settings.TenantCode = value;
					await _settings.SaveAsync();
				});
			}
		}

		public string UsernameAndClusterAlias
		{
			get => _usernameAndClusterAlias;
			set => SetProperty(ref _usernameAndClusterAlias, value != null ? _string.DyToNull(value.Trim()) : null, async () =>
			{
				_settings.UsernameAndClusterAlias = _usernameAndClusterAlias;
				await _settings.SaveAsync();
			});
		}

		public DateTimeOffset? LastHeartbeat
		{
			get => _lastHeartbeat;
			set => SetProperty(ref _lastHeartbeat, value, async () =>
			{
				_settings.LastHeartbeat = value;
				await _settings.SaveAsync();
			});
		}

		public UserSession Session
		{
			get => _session;
			set => SetProperty(ref _session, value, async () =>
			{
				_settings.Session = value;
				await _settings.SaveAsync();
			});
		}

		public Guid? GetTruckId()
		{
			// Null when no key can be built from the tenant and user, or when no truck is stored
			// under that key.
			if (SecureSettings.TryCreateDecoratedKey(TenantCode, UsernameAndClusterAlias, out string decoratedKey)
				&& _settings.TruckIdsByDecoratedKey.TryGetValue(decoratedKey, out Guid truckId))
			{
				return truckId;
			}
			return null;
		}

		public async Task<bool> TrySetTruckIdAsync(Guid? truckId)
		{
			// Returns false without saving when no key can be built; a null truckId removes the
			// stored entry.
			if (!SecureSettings.TryCreateDecoratedKey(TenantCode, UsernameAndClusterAlias, out string decoratedKey))
			{
				return false;
			}
			if (truckId.HasValue)
			{
				_settings.TruckIdsByDecoratedKey[decoratedKey] = truckId.Value;
			}
			else
			{
				_settings.TruckIdsByDecoratedKey.Remove(decoratedKey);
			}
			await _settings.SaveAsync();
			return true;
		}

		private SecureSettingsVm()
		{
			// Fields are filled directly rather than through the setters, so loading causes no
			// save and no tenant check.
			_settings = SecureSettings.SafeLoad();
			_overrideTenantCode = _settings.OverrideTenantCode;
			_tenantCode = _settings.TenantCode;
			_usernameAndClusterAlias = _settings.UsernameAndClusterAlias;
			_lastHeartbeat = _settings.LastHeartbeat;
			_session = _settings.Session;
		}

		/// <summary>
		/// The constructor is private, so every caller shares this one instance.
		/// </summary>
		public static SecureSettingsVm Instance { get; } = new();
	}
}
