/*
 * Outcome of setting a password: OK, unauthorized or bad request, with an optional error message.
 */
namespace MireVel.Models.ServiceResults;

public class SetPasswordResult
{
    public enum Codes
    {
        OK,
        UNAUTHORIZED,
        BAD_REQUEST,
    }
    public SetPasswordResult(Codes code, string error = null)
    {
        Code = code;
        Error = error;
    }
    public Codes Code { get; private set;}
    public string Error { get; private set; }
}
