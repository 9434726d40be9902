/*
 * Result of continuing a password reset: a code with either an error message or a password
 * requirement.
 */
using MireVel.Models.Bd2Api;

namespace MireVel.Models.ServiceResults;

public class ContinueResetPasswordResult
{
    public enum Codes
    {
        OK,
        FAILED_EXPIRED,
        FAILED,
    }

    public ContinueResetPasswordResult(Codes resultCode, string error = null)
    {
        Code = resultCode;
        Error = error;
    }

    /// <summary>
    /// Chains to the first constructor without an error, so Error stays null when a requirement is
    /// given.
    /// </summary>
    public ContinueResetPasswordResult(Codes resultCode, PasswordRequirement passwordRequirement)
        : this(resultCode)
    {
        PasswordRequirement = passwordRequirement;
    }
    public Codes Code {get; private set; }
    public string Error {get; private set; }
    public PasswordRequirement PasswordRequirement {get; private set; }
}
