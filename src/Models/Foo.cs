/*
 * A model that keeps arbitrary named values in a dictionary. GetFoo builds a one-item list holding
 * two fixed string entries.
 */
using System.Collections.Generic;
using System.Web;

namespace CQL.Models
{
    public class Foo
    {
        /// <summary>
        /// Public field set by the constructor, so it is non-null unless a caller reassigns it.
        /// </summary>
        public Dictionary<string, object> Properties;

        public Foo()
        {
            Properties = new Dictionary<string, object>();
        }

        /// <summary>
        /// Ignores the instance it is called on and returns a new Foo.
        /// </summary>
        public List<Foo> GetFoo()
        {
            Foo foo = new Foo();
            foo.Properties.Add("Name", "Sample");
            foo.Properties.Add("OtherName", "Sample");

            List<Foo> data = new List<Foo>();
            data.Add(foo);
            return data;
        }
    }
}
