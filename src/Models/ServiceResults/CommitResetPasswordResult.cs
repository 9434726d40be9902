/*
 * Result of committing a password reset: a code (OK, expired, invalid or a general failure) plus
 * an optional error message.
 */
namespace MireVel.Models.ServiceResults;

public class CommitResetPasswordResult
{
    public enum Codes
    {
        OK,
        FAILED_EXPIRED,
        FAILED_INVALID,
        FAILED
    }
    public CommitResetPasswordResult(Codes code, string error = null)
    {
        Code = code;
        Error = error;
    }
    public Codes Code {get; private set;}
    public string Error {get; private set;}
}
