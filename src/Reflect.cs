/*
 * Reads and writes fields or properties by name through reflection, including static and
 * non-public ones. The search starts at the runtime type and walks up the base types, and a name
 * found nowhere throws MissingMemberException.
 */
using System;
using System.Reflection;
namespace JalleRix.EpicLootSalvageRecycler {
internal static class Reflect {
    /// <summary>
    /// DeclaredOnly limits each lookup to one type, so the walk in Find does the base-type search
    /// and can reach private members of a base.
    /// </summary>
    const BindingFlags AllMembers = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    internal static object Get(object target, string name) { return Value(Find(target.GetType(), name), target); }
    internal static object GetStatic(Type type, string name) { return Value(Find(type, name), null); }
    internal static void Set(object target, string name, object value) { MemberInfo m = Find(target.GetType(), name); if (m is FieldInfo f) f.SetValue(target, value); else ((PropertyInfo)m).SetValue(target, value, null); }
    static object Value(MemberInfo m, object target) { return m is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target, null); }
    /// <summary>
    /// Fields and properties, public or not, on the type or its nearest base that declares one.
    /// </summary>
    static MemberInfo Find(Type type, string name) { for (Type t = type; t != null; t = t.BaseType) { MemberInfo m = (MemberInfo)t.GetField(name, AllMembers) ?? t.GetProperty(name, AllMembers); if (m != null) return m; } throw new MissingMemberException(type.FullName, name); }
}
}
