using System.Reflection;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>Reads a public property of an object by its name, or by a dotted path of names; null where a step is missing.</summary>
    public static class ReflectionHelper
    {
        public static object GetPropertyValue(object source, string propertyPath)
        {
            object current = source;
            foreach (string name in propertyPath.Split('.'))
            {
                if (current == null) return null;
                PropertyInfo property = current.GetType().GetProperty(name.Trim(), BindingFlags.Public | BindingFlags.Instance);
                if (property == null) return null;
                current = property.GetValue(current, null);
            }
            return current;
        }
    }
}
