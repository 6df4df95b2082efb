/*
 * Declares a named value with a string form, minimum and maximum bounds, a step size and an
 * attached data event object, generic over the value type.
 */
using P1Infrastructure.DataEvents;

namespace P1Infrastructure.DataObjects
{
    public interface INumericDataObject<T>
    {
        public string Name { get; }
        public T Value { get; set; }
        public string ValueAsString { get; set; }
        public T MaxValue { get; set; }
        public T MinValue { get; set; }
        public T StepValue { get; set; }
        public DataEventBase DataEventBase { get; }
    }
}
