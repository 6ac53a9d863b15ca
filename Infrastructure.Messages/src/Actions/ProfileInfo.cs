/*
 * Pairs a name with a value of any type as one profile entry.
 */
namespace Infrastructure.Messages.Actions
{
    public class ProfileInfo
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
