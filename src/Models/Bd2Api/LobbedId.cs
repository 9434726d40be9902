/*
 * Identifies an item by an optional MireVelId, an Id and a LobId; GetKey passes the same three
 * values to KeyHelper.Format that Run.GetKey does.
 */
using System;

namespace MireVel.Models.Bd2Api
{
    public class LobbedId
    {
        public Guid? MireVelId { get; set; }
        public Guid Id { get; set; }
        public Guid LobId { get; set; }

        public string GetKey()
        {
            return KeyHelper.Format(MireVelId, Id, LobId);
        }
    }
}
