/*
 * Tracks named busy regions as a locked dictionary keyed by a fresh Guid per region. Create
 * returns a disposable token that adds its name when built and removes it on Dispose, so a using
 * block marks a region busy for its span. Every add, remove or clear runs under one lock and then
 * calls the change callback. Any and ToArray read the names under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MireVel.ViewModels {

public class BusyRegions {

   #region -- Lifecycle --

   public BusyRegions(
         Action onChanged
   ) => _onChanged = onChanged;

   #endregion
   #region -- Methods --

   public IDisposable Create(
         string regionName
   ) => new BusyRegion(
         parent: this,
         name: regionName
      );

   public bool Any(
         Func<string, bool> predicate = null
   ) {
      lock( _syncRoot ) {
         return predicate is not null
            ? _regionNamesByKey_UNSAFE.Values.Any( predicate )
            : _regionNamesByKey_UNSAFE.Any();
      }
   }

   public string[] ToArray() {
      lock( _syncRoot )
         return _regionNamesByKey_UNSAFE.Values.ToArray();
   }

   /// <summary>
   /// Clear any busy regions.
   /// Useful for hard-resetting back to IDLE.
   /// </summary>
   public void Clear()
      => SafeChange( a => a.Clear() );

   #endregion
   #region -- Support --

   void Add(
         Guid key,
         string regionName
   ) => SafeChange( a => a.Add( key, regionName ) );

   void Remove(
         Guid key
   ) => SafeChange( a => a.Remove( key ) );

   void SafeChange(
         Action<Dictionary<Guid, string>> action
   ) {
      lock( _syncRoot )
         action( _regionNamesByKey_UNSAFE );

      // Runs after the lock is released, so a callback that calls Any or ToArray does not re-enter
      // while the lock is held. It fires even when Remove found no matching key.
      _onChanged();
   }

   #endregion

   // Internal.
   class BusyRegion : IDisposable {
      public BusyRegion(
            BusyRegions parent,
            string name
      ) {
         _parent = parent;
         _parent.Add( _key, name );
      }

      #region -- Methods --

      public void Dispose()
         => _parent.Remove( _key );

      #endregion

      /// <summary>
      /// A new Guid per region lets two regions share a name, and disposing one removes only its
      /// own entry.
      /// </summary>
      readonly Guid _key = Guid.NewGuid();

      readonly BusyRegions _parent;
   }

   readonly Action _onChanged;

   readonly object _syncRoot = new();

   readonly Dictionary<Guid, string> _regionNamesByKey_UNSAFE = new();

}

}
