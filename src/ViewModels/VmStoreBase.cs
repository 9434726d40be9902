/*
 * Base for stores that wrap items in view models. Init builds view models through the derived
 * CreateVms and hands them to SetVmCollection. The result is assigned through SetProperty, with
 * OnVmCollectionSet as the callback.
 */
using System.Collections.Generic;
using System.Linq;

namespace MireVel.ViewModels;

public abstract class VmStoreBase<TVm, TItem> : VmBase
{
    private IReadOnlyCollection<TVm> _vmCollection = [];
    public IReadOnlyCollection<TVm> VmCollection
    {
        get => _vmCollection;
        private set => SetProperty(ref _vmCollection, value, () => OnVmCollectionSet(), nameof(VmCollection));
    }

    protected abstract IEnumerable<TVm> CreateVms(IEnumerable<TItem> items);

    protected virtual void SetVmCollection(IEnumerable<TVm> vmCollection)
    {
        // An array is stored as given, while any other sequence is copied to a new one.
        VmCollection = (vmCollection as TVm[]) ?? vmCollection.ToArray();
    }

    public void Init(IEnumerable<TItem> items)
    {
        SetVmCollection(CreateVms(items));
    }

    protected virtual void OnVmCollectionSet()
    {
    }
}
