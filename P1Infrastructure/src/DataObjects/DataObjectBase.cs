using System;

namespace P1Infrastructure.DataObjects
{
    public class DataObjectBase
    {
        /// <summary>
        /// Localises data object names by (category, text); the application sets it to Strings.Lookup.
        /// </summary>
        public static Func<string, string, string> Lookup { get; set; } = (category, text) => text;
    }
}
