/*
 * Pairs a current password with a new value.
 */
namespace MireVel.Models.Bd2Api;

public class CredentialChange
{
    public string Password { get; set; }
    public string NewValue { get; set; }
}
