/*
 * A request body holding a single Password value.
 */
namespace MireVel.Models.Bd2Api
{
    public class UserCredential
    {
        public string Password { get; set; }
    }
}
