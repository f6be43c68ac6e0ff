// A small replacement of the Keystone settings shelf: reaching members by name.
using System;
using System.Linq;
using System.Reflection;

namespace Keystone
{
    public static class Reach
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
                               | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // The field of that name on the type or a base of it, public or not, or null.
        public static FieldInfo Field(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any);
                if (f != null) return f;
            }
            return null;
        }

        // The method of that name (the first, if overloaded), or null.
        public static MethodInfo Method(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(Any).FirstOrDefault(x => x.Name == name);
                if (m != null) return m;
            }
            return null;
        }
    }
}
