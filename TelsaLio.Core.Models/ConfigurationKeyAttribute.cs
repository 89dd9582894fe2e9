/*
 * Marks methods, properties and fields with one or more configuration key names and finds them on
 * an object by reflection. Each of the three static lookups walks the instance members of the
 * object's runtime type, public and non-public. Each lookup lazily yields one name-member pair per
 * matching attribute, so a member tagged twice appears twice and one name can map to several
 * members. Nothing is cached, so every enumeration reflects again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// AllowMultiple lets one member carry several keys, each producing its own pair in the lookups
    /// below.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class ConfigurationKeyAttribute : Attribute
    {
        public string Name { get; set; }
        public ConfigurationKeyAttribute(string Name)
        {
            this.Name = Name;
        }

        public static IEnumerable<KeyValuePair<string,MethodInfo>> GetMethods(Object Object)
        {
            var methods = Object.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.InvokeMethod);

            // Find methods
            foreach(var method in methods)
            {
                // Passing false ignores attributes inherited through overridden members.
                foreach(var o in method.GetCustomAttributes(false))
                {
                    // This matches an attribute whose type is ConfigurationKeyAttribute itself; an
                    // attribute derived from it fails the test, because assignability is checked
                    // from the found type toward this one.
                    if(o.GetType().IsAssignableFrom(typeof(ConfigurationKeyAttribute)))
                    {
                        ConfigurationKeyAttribute key = (ConfigurationKeyAttribute)o;
                        yield return new KeyValuePair<string, MethodInfo>(key.Name, method);
                    }
                }
            }
        }
        public static IEnumerable<KeyValuePair<string, PropertyInfo>> GetProperties(Object Object)
        {
            var properties = Object.GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            // Find properties
            foreach (var prop in properties)
            {
                foreach (var o in prop.GetCustomAttributes(false))
                {
                    if (o.GetType().IsAssignableFrom(typeof(ConfigurationKeyAttribute)))
                    {
                        ConfigurationKeyAttribute key = (ConfigurationKeyAttribute)o;
                        yield return new KeyValuePair<string, PropertyInfo>(key.Name, prop);
                    }
                }
            }
        }
        public static IEnumerable<KeyValuePair<string, FieldInfo>> GetFields(Object Object)
        {

            var fields = Object.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // Find fields
            foreach (var field in fields)
            {
                foreach (var o in field.GetCustomAttributes(false))
                {
                    if (o.GetType().IsAssignableFrom(typeof(ConfigurationKeyAttribute)))
                    {
                        ConfigurationKeyAttribute key = (ConfigurationKeyAttribute)o;
                        yield return new KeyValuePair<string,FieldInfo>(key.Name, field);
                    }
                }
            }
        }



    }
}
