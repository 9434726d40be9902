/*
 * A generic reply holding the updated items of type TItem and the LobbedId keys of deleted ones.
 */
namespace MireVel.Models.Bd2Api
{
    public class ReadUpdatesResponse<TItem>
    {
        public TItem[] UpdatedItems { get; set; }
        public LobbedId[] DeletedItemIds { get; set; }
    }
}
