/*
 * Declares a named value exposed as a string, paired with an attached data event object.
 */
using P1Infrastructure.DataEvents;

namespace P1Infrastructure.DataObjects
{
    public interface IStringDataObject
    {
        public string Name { get; }

        public string ValueAsString { get; set; }
        DataEventBase DataEventBase { get; }
    }
}
