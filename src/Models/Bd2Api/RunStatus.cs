/*
 * A status lookup entry with its code, description and numeric Order, plus the code tables the app
 * compares against. KnownCodes lists the main status codes, and KnownCodeOrders pairs the same
 * names with numbers in steps of 100. KnownSubCodes lists sixteen sub-status codes, and
 * QueueReasonSubCodes groups nine of them. Three static instances give ready-made entries built
 * from codes alone.
 */
namespace MireVel.Models.Bd2Api
{
    public class RunStatus
    {
        /// <summary>
        /// Compare against these constants rather than retyping the strings; code matching is exact
        /// and case-sensitive.
        /// </summary>
        public class KnownCodes
        {
            public const string NotStarted = "NSTD";
            public const string OnRouteToPickup = "TPKUP";
            public const string InQueueToPickUp = "PKUPQ";
            public const string PickingUp = "PKUP";
            public const string OnRouteToDropoff = "TDOFF";
            public const string InQueueToDropOff = "DOFFQ";
            public const string DroppingOff = "DOFF";
            public const string Returning = "RTRN";
            public const string Completed = "CPLT";
        }

        public class KnownSubCodes
        {
            public const string Cleaning = "CLEAN";
            public const string Weighing = "WEIGH";
            public const string OnFerry = "FERRY";
            public const string Delayed = "DELAY";
            public const string Resting = "REST";
            public const string Overnight = "ONITE";
            public const string OffRoad = "OFFRD";
            public const string BehindGalnotix = "BEHINDFONT";
            public const string BehindOther = "BEHINDOTHR";
            public const string Breakdown = "BREAKDOWN";
            public const string ShiftChange = "FONTXSHIFT";
            public const string MoveRequested = "MOVEFONT";
            public const string NoProduct = "NOMILK";
            public const string NoOperator = "NOOP";
            public const string PlantCleaning = "PLANTCIP";
            public const string Other = "OTHER";
        }

        /// <summary>
        /// Cleaning, Weighing, OnFerry, Delayed, Resting, Overnight and OffRoad are the seven
        /// sub-codes left out of this list.
        /// </summary>
        public static readonly string[] QueueReasonSubCodes = new[] { KnownSubCodes.BehindGalnotix, KnownSubCodes.BehindOther, KnownSubCodes.Breakdown,
            KnownSubCodes.ShiftChange, KnownSubCodes.MoveRequested, KnownSubCodes.NoProduct, KnownSubCodes.NoOperator, KnownSubCodes.PlantCleaning,
            KnownSubCodes.Other };

        /// <summary>
        /// Each value sits 100 apart except the jump from Returning at 800 to Completed at 1000.
        /// Nothing in this class reads these values; each instance's Order is set separately.
        /// </summary>
        public enum KnownCodeOrders
        {
            NotStarted = 100,
            OnRouteToPickup = 200,
            InQueueToPickUp = 300,
            PickingUp = 400,
            OnRouteToDropoff = 500,
            InQueueToDropOff = 600,
            DroppingOff = 700,
            Returning = 800,
            Completed = 1000
        }

        /// <summary>
        /// The states the fake current-work repository sets, as the codes above.
        /// </summary>
        public static readonly RunStatus Assigned = new RunStatus { Code = KnownCodes.NotStarted };
        /// <summary>
        /// These instances set only Code, so Description is null, Order is 0 and LobId is empty;
        /// their ToString returns null. They are shared, and their setters are public.
        /// </summary>
        public static readonly RunStatus EnRoute = new RunStatus { Code = KnownCodes.OnRouteToPickup };
        public static readonly RunStatus Arrived = new RunStatus { Code = KnownCodes.PickingUp };

        public string Code { get; set; }
        public string JobTypeCode { get; set; }
        public System.Guid LobId { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// True only for the Completed code; RunStatusRegion carries its own, separate ForwardOnly
        /// flag.
        /// </summary>
        public bool ForwardOnly { get { return Code == KnownCodes.Completed; } }

        /// <summary>
        /// Returns Description, so a status shown as text displays its description rather than its
        /// code.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }
    }
}
