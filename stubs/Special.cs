// Stand-in for the host's number slider (Grasshopper.Kernel.Special) and the built-in components
// the sample definition uses. Not the real host.
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer, EvenInteger, OddInteger }

    /// <summary>A slider's range and value: the value is clamped to the range and rounded to the accuracy.</summary>
    public sealed class GH_SliderBase
    {
        private decimal _value;
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1m;
        public int DecimalPlaces { get; set; } = 3;
        public GH_SliderAccuracy Type { get; set; }

        public decimal Value
        {
            get => _value;
            set
            {
                decimal step = Type == GH_SliderAccuracy.Float ? 1m / (decimal)Math.Pow(10, DecimalPlaces) : Type == GH_SliderAccuracy.Integer ? 1m : 2m;
                decimal offset = Type == GH_SliderAccuracy.OddInteger ? 1m : 0m;
                decimal rounded = Math.Round((Math.Min(Maximum, Math.Max(Minimum, value)) - offset) / step, MidpointRounding.AwayFromZero) * step + offset;
                // A rounded value that falls outside the range steps back inside it.
                if (rounded > Maximum) rounded -= step;
                if (rounded < Minimum) rounded += step;
                _value = rounded;
            }
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public sealed class GH_NumberSlider : GH_Param
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input") { }
        public override Guid ComponentGuid => new("1B5D3C47-2C0E-4B0C-9E59-5D0F7A9C1001");
        public GH_SliderBase Slider { get; } = new();
        public decimal CurrentValue => Slider.Value;
        public string Expression { get; set; } = "";
        public bool IsExpression => !string.IsNullOrWhiteSpace(Expression);
        protected internal override IGH_Goo Convert(IGH_Goo value) => value;
        public void SetSliderValue(decimal value) => Slider.Value = value;
        public override void CreateAttributes() => m_attributes = new Attributes.GH_NumberSliderAttributes(this);
        public override void CollectData() => AddVolatile(new GH_Number((double)CurrentValue));

        public override bool Write(GH_IWriter writer)
        {
            var slider = writer.CreateChunk("Slider");
            slider.SetString("Min", Slider.Minimum.ToString(System.Globalization.CultureInfo.InvariantCulture));
            slider.SetString("Max", Slider.Maximum.ToString(System.Globalization.CultureInfo.InvariantCulture));
            slider.SetString("Value", Slider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            slider.SetInt32("Digits", Slider.DecimalPlaces);
            slider.SetInt32("Interval", (int)Slider.Type);
            writer.SetString("Expression", Expression);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader.FindChunk("Slider") is { } slider)
            {
                Slider.Minimum = decimal.Parse(slider.GetString("Min"), System.Globalization.CultureInfo.InvariantCulture);
                Slider.Maximum = decimal.Parse(slider.GetString("Max"), System.Globalization.CultureInfo.InvariantCulture);
                Slider.DecimalPlaces = slider.GetInt32("Digits");
                Slider.Type = (GH_SliderAccuracy)slider.GetInt32("Interval");
                Slider.Value = decimal.Parse(slider.GetString("Value"), System.Globalization.CultureInfo.InvariantCulture);
            }
            string expression = "";
            if (reader.TryGetString("Expression", ref expression)) Expression = expression;
            return base.Read(reader);
        }
    }
}

namespace Grasshopper.Kernel.Components
{
    public sealed class MultiplicationComponent() : GH_Component("Multiplication", "A×B", "Mathematical multiplication", "Maths", "Operators")
    {
        public override Guid ComponentGuid => new("1B5D3C47-2C0E-4B0C-9E59-5D0F7A9C1002");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("A", "A", "First item for multiplication", GH_ParamAccess.item);
            pManager.AddNumberParameter("B", "B", "Second item for multiplication", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
            pManager.AddNumberParameter("Result", "R", "Result of multiplication", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double a = 0, b = 0;
            if (DA.GetData(0, ref a) && DA.GetData(1, ref b)) DA.SetData(0, a * b);
        }
    }

    /// <summary>A box mesh of the given sizes, centred on the world origin in X and Y and standing on Z = 0.</summary>
    public sealed class MeshBoxComponent() : GH_Component("Mesh Box", "MBox", "Create a mesh box", "Mesh", "Primitive")
    {
        public override Guid ComponentGuid => new("1B5D3C47-2C0E-4B0C-9E59-5D0F7A9C1003");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("X", "X", "Size in X", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Y", "Y", "Size in Y", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Z", "Z", "Size in Z", GH_ParamAccess.item, 1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
            pManager.AddMeshParameter("Mesh", "M", "Box mesh", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 1, y = 1, z = 1;
            if (!DA.GetData(0, ref x) || !DA.GetData(1, ref y) || !DA.GetData(2, ref z)) return;
            var mesh = new Mesh();
            foreach (var (px, py, pz) in new[] { (-1, -1, 0), (1, -1, 0), (1, 1, 0), (-1, 1, 0), (-1, -1, 1), (1, -1, 1), (1, 1, 1), (-1, 1, 1) })
                mesh.Vertices.Add(px * x / 2, py * y / 2, pz * z);
            foreach (var (a, b, c, d) in new[] { (0, 3, 2, 1), (4, 5, 6, 7), (0, 1, 5, 4), (1, 2, 6, 5), (2, 3, 7, 6), (3, 0, 4, 7) })
                mesh.Faces.AddFace(a, b, c, d);
            DA.SetData(0, mesh);
        }
    }
}
