/*
 * Outcome of checking a user credential: a code plus either an error message or a password
 * requirement.
 */
using MireVel.Models.Bd2Api;

namespace MireVel.Models.ServiceResults;

public class ValidateUserCredentialResult
{
    public enum Codes
    {
        OK,
        UNAUTHORIZED,
        BAD_REQUEST,
    }
    public ValidateUserCredentialResult(Codes code, string error = null)
    {
        Code = code;
        Error = error;
    }
    /// <summary>
    /// The chained constructor leaves Error null when a requirement is given.
    /// </summary>
    public ValidateUserCredentialResult(Codes code, PasswordRequirement passwordRequirement)
        : this(code)
    {
        PasswordRequirement = passwordRequirement;
    }
    public Codes Code { get; private set;}
    public string Error { get; private set; }
    public PasswordRequirement PasswordRequirement { get; private set; }
}
