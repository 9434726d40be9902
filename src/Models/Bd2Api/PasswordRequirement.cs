/*
 * Counts of upper-case, lower-case, digit and symbol characters for a password rule, plus an
 * AuthenticationKey like the one ResetPasswordCommit carries.
 */
namespace MireVel.Models.Bd2Api
{
    public class PasswordRequirement
    {
        public int UpperCaseCount { get; set; }
        public int LowerCaseCount { get; set; }
        public int DigitCount { get; set; }
        public int SymbolCount { get; set; }
        public string AuthenticationKey { get; set; }
    }
}
