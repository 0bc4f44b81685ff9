// Stand-in for the host's data types (Grasshopper.Kernel.Types and .Data): values that flow along
// wires, with the casts the host offers. Not the real host.
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        object ScriptVariable();
        bool CastTo<Q>(out Q target);
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        Guid ReferenceID { get; set; }
        BoundingBox Boundingbox { get; }
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo(T value) => Value = value;
        public T Value { get; set; }
        public virtual bool IsValid => Value is not null;
        public virtual string TypeName => GetType().Name.Replace("GH_", "");
        public virtual object ScriptVariable() => Value;

        public virtual bool CastTo<Q>(out Q target)
        {
            var value = ScriptVariable();
            if (value is Q direct) { target = direct; return true; }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(Q)))
            {
                try { target = (Q)Convert.ChangeType(value, typeof(Q), CultureInfo.InvariantCulture); return true; }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { }
            }
            target = default;
            return false;
        }

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
    }

    public sealed class GH_Number(double value) : GH_Goo<double>(value);
    public sealed class GH_Integer(int value) : GH_Goo<int>(value);
    public sealed class GH_String(string value) : GH_Goo<string>(value);
    public sealed class GH_Boolean(bool value) : GH_Goo<bool>(value);

    public sealed class GH_Mesh(Mesh value) : GH_Goo<Mesh>(value), IGH_GeometricGoo
    {
        public override bool IsValid => Value is { IsValid: true };
        public Guid ReferenceID { get; set; }
        public BoundingBox Boundingbox => Value?.GetBoundingBox(true) ?? BoundingBox.Empty;
    }

    public sealed class GH_ObjectWrapper(object value) : GH_Goo<object>(value)
    {
        public override string ToString() => Value?.ToString() ?? "";
    }
}

namespace Grasshopper.Kernel.Data
{
    using Grasshopper.Kernel.Types;

    public interface IGH_Structure
    {
        int DataCount { get; }
        bool IsEmpty { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>The data a parameter holds; the stand-in keeps one flat branch.</summary>
    public sealed class GH_Structure<T> : IGH_Structure where T : class, IGH_Goo
    {
        private readonly List<T> _items = new();
        public int DataCount => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => skipNulls ? _items.Where(item => item is not null) : _items;
        public void Append(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        internal IReadOnlyList<T> Items => _items;
    }
}
