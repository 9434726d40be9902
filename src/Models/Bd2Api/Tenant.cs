/*
 * Known tenant codes; Lordatro is built from its own member name, so renaming the field changes
 * the value.
 */
namespace MireVel.Models.Bd2Api
{
    public class Tenant
    {
        public static class KnownCodes
        {
            /// <summary>
            /// Evaluates to "LORDATRO".
            /// </summary>
            public static readonly string Lordatro = nameof(Lordatro).ToUpper();
        }
    }
}
