/*
 * An immutable code and display-name pair; ToString returns Name, so controls that show items as
 * text display the name rather than the code.
 */
namespace MireVel.Models.Bd2Api
{
    public class NamedCode
    {
        public string Code { get; }
        public string Name { get; }

        public NamedCode(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
