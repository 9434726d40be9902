/*
 * Base for stores of plain items. Init copies the items into an array and assigns it through
 * SetProperty, with OnItemsSetAsync as the callback, so derived stores can react to each new set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MireVel.ViewModels;

public abstract class ItemStoreBase<TItem> : VmBase
{
    private IReadOnlyCollection<TItem> _itemCollection = [];
    public IReadOnlyCollection<TItem> ItemCollection
    {
        get => _itemCollection;
        private set => SetProperty(ref _itemCollection, value, async () =>
            await OnItemsSetAsync(), nameof(ItemCollection));
    }

    public void Init(IEnumerable<TItem> items)
    {
        ItemCollection = items.ToArray();
    }

    protected virtual Task OnItemsSetAsync()
    {
        return Task.CompletedTask;
    }
}
