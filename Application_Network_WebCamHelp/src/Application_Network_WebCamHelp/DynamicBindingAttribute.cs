/*
 * Tags a field or method with string names, allowing several tags per member, each keeping its
 * string in Value.
 */
using System;

namespace Application_Network_WebCamHelp
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method, AllowMultiple = true)]
    public class DynamicBindingAttribute : Attribute
    {
        public readonly string Value;
        public DynamicBindingAttribute(string value)
        {
            this.Value = value;
        }
    }
}
