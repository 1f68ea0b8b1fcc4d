/*
 * Extensions that shorten a type's namespace to its last dot-separated segment, optionally
 * followed by the type name.
 */
using System;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    public static class NamespaceHelper
    {
        public static string GetSimpleNamespace(this Type type)
        {
            // With no dot, LastIndexOf gives -1, so the whole namespace is kept.
            return type.Namespace.Substring(type.Namespace.LastIndexOf('.') + 1);
        }

        public static string GetSimpleName(this Type type)
        {
            return type.Namespace.Substring(type.Namespace.LastIndexOf('.') + 1) + "." + type.Name;
        }
    }
}
