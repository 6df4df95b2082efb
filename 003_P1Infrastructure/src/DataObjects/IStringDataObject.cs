using P1Infrastructure.DataEvents;

namespace P1Infrastructure.DataObjects
{
    /// <summary>
    /// Text value contract; exposes only ValueAsString, with no separate typed value or limits.
    /// </summary>
    public interface IStringDataObject
    {
        public string Name { get; }

        public string ValueAsString { get; set; }
        DataEventBase DataEventBase { get; }
    }
}
