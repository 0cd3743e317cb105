/*
 * Copies objects by a JSON round trip and lists the properties whose values differ between two
 * objects.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace TimesheetExpress.Extensions
{
    public static class GenericExtensions
    {
        /// <summary>
        /// The copy holds only the members Newtonsoft.Json writes and reads back; a null source
        /// returns default without serializing.
        /// </summary>
        public static T Clone<T>(this T source)
        {
            if (source == null)
                return default;
            var serialized = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<T>(serialized);
        }

        /// <summary>
        /// Properties come from val1's runtime type, and a pair is reported only when both values
        /// are non-null and Equals says they differ, so null against a value is never listed.
        /// </summary>
        public static List<Variance> DetailedCompare<T>(this T val1, T val2)
        {
            return (from x in val1.GetType().GetProperties()
                    select new Variance
                    {
                        Property = x.Name,
                        ValueA = x.GetValue(val1),
                        ValueB = x.GetValue(val2)
                    }).Where(_ => _.ValueA != null && _.ValueB != null && !_.ValueA.Equals(_.ValueB)).ToList();
        }

        public class Variance
        {
            public string Property { get; set; }
            public object ValueA { get; set; }
            public object ValueB { get; set; }
        }
    }
}
