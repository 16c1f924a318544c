/*
 * Turns batch values into Grasshopper goo for a parameter's persistent data and writes the result
 * back. Reflection is used throughout because persistent data belongs to the generic
 * GH_PersistentParam<T>. TryConvert finds the stored goo type and converts each item of a single
 * value or a list, stopping at the first failure with a message that names the input. Store
 * replaces the parameter's data, and PersistentDataEvent builds the matching generic undo record
 * for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cordyceps.Core.Batch;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Rhino.Geometry;

namespace Cordyceps.Tools.Batch;

internal static class BatchValues
{
    /// <summary>
    /// Walks up the base types to GH_PersistentParam&lt;T&gt; and returns T; parameters not derived
    /// from it give null, meaning they can't hold a set value.
    /// </summary>
    public static Type StoredType(IGH_Param p)
    {
        for (Type t = p.GetType(); t != null; t = t.BaseType)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(GH_PersistentParam<>))
                return t.GetGenericArguments()[0];
        }
        return null;
    }

    /// <summary>
    /// An empty value list succeeds with no items, which Store treats as clearing the input; on
    /// failure, items may already hold earlier conversions.
    /// </summary>
    public static bool TryConvert(BatchValue value, IGH_Param p, string label,
        out List<IGH_Goo> items, out string error)
    {
        items = new List<IGH_Goo>();
        error = null;
        var stored = StoredType(p);
        if (stored == null)
        {
            error = $"input '{p.NickName}' on {label} can't hold a set value; wire something into it";
            return false;
        }
        foreach (var each in value.AsList())
        {
            var goo = ConvertOne(each, stored, out string why);
            if (goo == null)
            {
                error = $"input '{p.NickName}' on {label} takes {p.TypeName}; {why}";
                return false;
            }
            items.Add(goo);
        }
        return true;
    }

    static IGH_Goo ConvertOne(BatchValue v, Type stored, out string why)
    {
        why = null;

        // Checked before Raw rounds the number, so 2.5 is refused for an integer input while 3.0
        // passes and becomes int 3.
        if (stored == typeof(GH_Integer) && v.Kind == BatchValueKind.Number && !v.IsWhole)
        {
            why = v.Describe() + " isn't a whole number";
            return null;
        }

        var raw = Raw(v, stored);
        var natural = Natural(v);

        // Abstract and interface types can't be instantiated, so they take whatever
        // plain value they can hold (point, vector, domain, number, boolean or text).
        if (stored.IsInterface || stored.IsAbstract)
        {
            if (natural != null && stored.IsInstanceOfType(natural)) return natural;
            why = v.Describe() + " can't be used there";
            return null;
        }

        IGH_Goo goo;
        // Types without a usable parameterless constructor fail here and fall through to the
        // conversion error.
        try { goo = Activator.CreateInstance(stored) as IGH_Goo; }
        catch { goo = null; }
        // The plain value is tried first and the goo wrapper second, and the result is accepted
        // only if the goo reports itself valid.
        if (goo != null && (goo.CastFrom(raw) || (natural != null && goo.CastFrom(natural))) && goo.IsValid)
            return goo;

        why = v.Describe() + " can't be converted to it";
        return null;
    }

    static object Raw(BatchValue v, Type stored)
    {
        switch (v.Kind)
        {
            case BatchValueKind.Number:
                return stored == typeof(GH_Integer) ? (object)(int)Math.Round(v.Number) : v.Number;
            case BatchValueKind.Boolean: return v.Boolean;
            case BatchValueKind.Text: return v.Text;
            // Points and vectors read three coordinates and domains read two.
            case BatchValueKind.Point: return new Point3d(v.Coords[0], v.Coords[1], v.Coords[2]);
            case BatchValueKind.Vector: return new Vector3d(v.Coords[0], v.Coords[1], v.Coords[2]);
            case BatchValueKind.Domain: return new Interval(v.Coords[0], v.Coords[1]);
            default: return null;
        }
    }

    static IGH_Goo Natural(BatchValue v)
    {
        switch (v.Kind)
        {
            case BatchValueKind.Number: return new GH_Number(v.Number);
            case BatchValueKind.Boolean: return new GH_Boolean(v.Boolean);
            case BatchValueKind.Text: return new GH_String(v.Text);
            case BatchValueKind.Point: return new GH_Point(new Point3d(v.Coords[0], v.Coords[1], v.Coords[2]));
            case BatchValueKind.Vector: return new GH_Vector(new Vector3d(v.Coords[0], v.Coords[1], v.Coords[2]));
            case BatchValueKind.Domain: return new GH_Interval(new Interval(v.Coords[0], v.Coords[1]));
            default: return null;
        }
    }

    /// <summary>
    /// The existing data is always cleared first, so an empty list leaves the input with no set
    /// value.
    /// </summary>
    public static void Store(IGH_Param p, List<IGH_Goo> items)
    {
        var type = p.GetType();
        var data = type.GetProperty("PersistentData")?.GetValue(p);
        data?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(data, null);
        if (items.Count == 0) return;

        type.GetMethod("SetPersistentData", new[] { typeof(object[]) })
            .Invoke(p, new object[] { items.Cast<object>().ToArray() });
    }

    /// <summary>
    /// Finds the generic CreatePersistentDataEvent on the undo utility and closes it over the
    /// parameter's stored type, since that type is known only at run time.
    /// </summary>
    public static GH_UndoRecord PersistentDataEvent(GH_Document doc, IGH_Param p)
    {
        var stored = StoredType(p);
        var method = doc.UndoUtil.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == "CreatePersistentDataEvent" && m.IsGenericMethodDefinition);

        return (GH_UndoRecord)method.MakeGenericMethod(stored).Invoke(doc.UndoUtil, new object[] { "Set value", p });
    }
}
