/*
 * Stands in for the host's data types (Grasshopper.Kernel.Types): the goo that wraps each value
 * in a data tree, with the casts the host makes between them.
 */
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Only four members here. The library's IGH_Goo also declares Duplicate, TypeDescription and
    /// CastTo, among others.
    /// </summary>
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        bool CastFrom(object source);
        object ScriptVariable();
    }

    /// <summary>
    /// This keeps only IsReferencedGeometry. The library's IGH_GeometricGoo also carries a bounding
    /// box, transforms and a referenced object id.
    /// </summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
        bool IsReferencedGeometry { get; }
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) => Value = value;

        public T Value { get; set; }
        public virtual bool IsValid => true;
        public abstract string TypeName { get; }
        public object ScriptVariable() => Value;
        public override string ToString() => Value?.ToString() ?? string.Empty;

        /// <summary>
        /// Not overridable here: each type plugs in through TryCast. In the library, CastFrom is
        /// virtual and each goo type overrides it.
        /// </summary>
        public bool CastFrom(object source)
        {
            if (source is IGH_Goo goo) source = goo.ScriptVariable();
            if (source == null || !TryCast(source, out T value)) return false;
            Value = value;
            return true;
        }

        protected abstract bool TryCast(object source, out T value);

        protected static string Format(double d) => d.ToString(CultureInfo.InvariantCulture);

        protected static bool TryNumber(object source, out double value)
        {
            switch (source)
            {
                case double d: value = d; return true;
                case int i: value = i; return true;
                case decimal m: value = (double)m; return true;
                case bool b: value = b ? 1 : 0; return true;
                case string s: return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                default: value = 0; return false;
            }
        }
    }

    public sealed class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
        public override bool IsValid => !double.IsNaN(Value) && !double.IsInfinity(Value);
        public override string ToString() => Format(Value);
        protected override bool TryCast(object source, out double value) => TryNumber(source, out value);
    }

    public sealed class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";

        protected override bool TryCast(object source, out int value)
        {
            value = 0;
            if (!TryNumber(source, out double d) || Math.Abs(d) > int.MaxValue) return false;
            value = (int)Math.Round(d);
            return true;
        }
    }

    public sealed class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";

        protected override bool TryCast(object source, out string value)
        {
            value = source switch
            {
                double d => Format(d),
                Point3d p => new GH_Point(p).ToString(),
                _ => source.ToString(),
            };
            return true;
        }
    }

    public sealed class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";

        protected override bool TryCast(object source, out bool value)
        {
            value = false;
            if (source is bool b) { value = b; return true; }
            if (source is string s)
            {
                string t = s.Trim().ToLowerInvariant();
                value = t == "true" || t == "1";
                return value || t == "false" || t == "0";
            }
            if (!TryNumber(source, out double d)) return false;
            value = d != 0;
            return true;
        }
    }

    public sealed class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override string TypeName => "Point";
        public override bool IsValid => Value.IsValid;
        /// <summary>
        /// Fixed at false here. In the library, a point that references a Rhino object reports
        /// true.
        /// </summary>
        public bool IsReferencedGeometry => false;
        public override string ToString() => $"{{{Format(Value.X)}, {Format(Value.Y)}, {Format(Value.Z)}}}";

        protected override bool TryCast(object source, out Point3d value)
        {
            value = source switch { Point3d p => p, Vector3d v => new Point3d(v.X, v.Y, v.Z), _ => Point3d.Unset };
            return source is Point3d || source is Vector3d;
        }
    }

    public sealed class GH_Vector : GH_Goo<Vector3d>, IGH_GeometricGoo
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override string TypeName => "Vector";
        public override bool IsValid => Value.IsValid;
        public bool IsReferencedGeometry => false;
        public override string ToString() => $"{{{Format(Value.X)}, {Format(Value.Y)}, {Format(Value.Z)}}}";

        protected override bool TryCast(object source, out Vector3d value)
        {
            value = source switch { Vector3d v => v, Point3d p => new Vector3d(p.X, p.Y, p.Z), _ => Vector3d.Unset };
            return source is Point3d || source is Vector3d;
        }
    }

    public sealed class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }
        public override string TypeName => "Domain";
        public override bool IsValid => Value.IsValid;
        public override string ToString() => $"{Format(Value.T0)} To {Format(Value.T1)}";

        protected override bool TryCast(object source, out Interval value)
        {
            value = Interval.Unset;
            if (source is Interval i) { value = i; return true; }
            if (!TryNumber(source, out double d)) return false;
            value = new Interval(0, d);
            return true;
        }
    }

    /// <summary>Wraps a plain value the way the host does when a component sets its output.</summary>
    public static class GH_Convert
    {
        public static IGH_Goo ToGoo(object value) => value switch
        {
            null => null,
            IGH_Goo goo => goo,
            double d => new GH_Number(d),
            int i => new GH_Integer(i),
            bool b => new GH_Boolean(b),
            string s => new GH_String(s),
            Point3d p => new GH_Point(p),
            Vector3d v => new GH_Vector(v),
            Interval i => new GH_Interval(i),
            _ => new GH_String(value.ToString()),
        };
    }
}
