/*
 * The product model, plus helpers that turn a units code into display text. The string overload
 * maps the known codes and returns any other code unchanged. The Product overload uses the
 * product's EachName in place of the text for COUNT.
 */
using System;

namespace MireVel.Models.Bd2Api
{
    public class Product
    {
        /// <summary>
        /// The switch below matches these codes exactly and with case, so "kg" is not treated as Kg
        /// and passes through unchanged.
        /// </summary>
        public static class KnownUnitsCodes
        {
            public const string L = "L";
            public const string M3 = "M3";
            public const string Kg = "KG";
            public const string T = "T";
            public const string Count = "COUNT";
            public const string Load = "LOAD";
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string EachName { get; set; }
        public bool RequiresTags { get; set; }
        public bool RequiresClean { get; set; }
        public bool RequiresDocket { get; set; }
        public bool IsDangerousGoods { get; set; }

        public override string ToString()
        {
            return Name;
        }

        public static string GetUnitsDescription(string unitsCode)
        {
            switch (unitsCode)
            {
                case KnownUnitsCodes.L: return "L";
                // M3 is shown with a superscript three.
                case KnownUnitsCodes.M3: return "M³";
                case KnownUnitsCodes.Kg: return "Kg";
                case KnownUnitsCodes.T: return "T";
                case KnownUnitsCodes.Count: return "Count";
                case KnownUnitsCodes.Load: return "Load";
                // Codes not listed, null included, are returned as they are.
                default: return unitsCode;
            }
        }

        public static string GetUnitsDescription(Product product, string unitsCode)
        {
            // Example: with EachName "Bale", COUNT shows "Bale". With a blank EachName or a null
            // product, COUNT falls back to "Count". Every other code ignores EachName.
            if (unitsCode == KnownUnitsCodes.Count && !string.IsNullOrWhiteSpace(product?.EachName))
            {
                return product.EachName;
            }
            else
            {
                return GetUnitsDescription(unitsCode);
            }
        }
    }
}
