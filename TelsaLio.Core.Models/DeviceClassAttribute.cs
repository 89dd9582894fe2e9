/*
 * Tags device classes with a name and finds them by reflection, yielding name and type pairs from
 * one assembly or from every assembly loaded in the current application domain. Both finders are
 * lazy iterators, so nothing is scanned until the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TelsaLio.Core.Models
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceClassAttribute : Attribute
    {
        public string Name { get; set; }

        public DeviceClassAttribute(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// Only an attribute declared on the type itself counts, since inherit is false, and the
        /// first one found supplies the name.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Type>> GetAllClasses(Assembly Ass)
        {
            foreach (var t in Ass.GetTypes())
            {
                var attribArray = t.GetCustomAttributes(typeof(DeviceClassAttribute), false);
                if (attribArray.Count() > 0)
                {
                    var w = attribArray[0] as DeviceClassAttribute;
                    yield return new KeyValuePair<string, Type>(w.Name, t);
                }
            }
        }

        /// <summary>
        /// Enumerate the device classes in all loaded assemblies.
        /// </summary>
        /// <returns>return the pairs of the device name and the class type.</returns>
        public static IEnumerable<KeyValuePair<string, Type>> GetAllClasses()
        {
            foreach (var i in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var j in GetAllClasses(i))
                    yield return j;
            }
        }
    }
}
