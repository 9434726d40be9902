/*
 * A named location tied to a LobId, with cleaning and inspection flags; ToString returns Name, so
 * controls that show objects as text display the name.
 */
using System;

namespace MireVel.Models.Bd2Api
{
    public class Location
    {
        public Guid Id { get; set; }
        public Guid LobId { get; set; }
        public string Name { get; set; }
        public bool IsCleaning { get; set; }
        public bool IsInspection { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
