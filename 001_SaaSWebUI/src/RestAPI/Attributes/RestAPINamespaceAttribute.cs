/*
 * Class attribute carrying a Name, at most once per class, inherited by subclasses.
 */
using System;

namespace SaaS.WebUI.RestAPI.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class RestAPINamespaceAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
