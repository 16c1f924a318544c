/*
 * Stands in for the host's special objects (Grasshopper.Kernel.Special): panel, number slider,
 * value list, toggle, button and group, each holding its own settings and giving its own data.
 */
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>
    /// The input objects produce their data only when nothing is wired in: a panel gives its text
    /// whole or line by line, a slider its clamped value, a value list its selected items, and a
    /// toggle its value. Each can capture and restore its settings as one tuple for undo.
    /// </summary>
    public sealed class GH_PanelProperties
    {
        /// <summary>True: the whole text is one item. False: one item per line.</summary>
        public bool Multiline { get; set; }
    }

    public sealed class GH_Panel : GH_Param<IGH_Goo>
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new("59e0b89a-e487-49f8-bab8-b5bab16be14c");
        public GH_PanelProperties Properties { get; private set; } = new();
        public string UserText { get; private set; } = string.Empty;

        public void SetUserText(string text) => UserText = text ?? string.Empty;

        protected override void CollectOwnData()
        {
            if (UserText.Length == 0) return;
            var lines = Properties.Multiline ? new[] { UserText } : UserText.Replace("\r\n", "\n").Split('\n');
            foreach (var line in lines) Data.Append(new GH_String(line), new GH_Path(0));
        }

        internal override SizeF LayoutSize => new SizeF(120, 60);
        internal override object CaptureState() => (UserText, Properties.Multiline);

        internal override void RestoreState(object state)
        {
            (UserText, bool multiline) = ((string, bool))state;
            Properties = new GH_PanelProperties { Multiline = multiline };
        }
    }

    public sealed class GH_SliderBase
    {
        private decimal _minimum, _maximum = 1, _value;

        public int DecimalPlaces { get; set; } = 1;
        public decimal Minimum { get => _minimum; set { _minimum = value; Value = _value; } }
        public decimal Maximum { get => _maximum; set { _maximum = value; Value = _value; } }
        public decimal Value { get => _value; set => _value = Math.Min(Math.Max(value, _minimum), _maximum); }
    }

    public sealed class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new("57da07bd-ecab-415d-9d86-af36d7073abc");
        public GH_SliderBase Slider { get; private set; } = new();
        public decimal CurrentValue => Slider.Value;

        /// <summary>Rounds to the slider's decimals, then clamps into its range.</summary>
        public bool SetSliderValue(decimal value)
        {
            Slider.Value = Math.Round(value, Slider.DecimalPlaces, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>"min &lt; value &lt; max"; the decimals come from the most written after a point.</summary>
        public void SetInitCode(string code)
        {
            var parts = code.Split('<').Select(p => p.Trim()).ToArray();
            Slider.DecimalPlaces = parts.Max(p => p.Contains('.') ? p.Length - p.IndexOf('.') - 1 : 0);
            Slider.Maximum = decimal.Parse(parts[2], CultureInfo.InvariantCulture);
            Slider.Minimum = decimal.Parse(parts[0], CultureInfo.InvariantCulture);
            SetSliderValue(decimal.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        protected override void CollectOwnData() => Data.Append(new GH_Number((double)CurrentValue), new GH_Path(0));

        internal override bool AcceptsInputWires => false;
        internal override SizeF LayoutSize => new SizeF(160, 20);
        internal override object CaptureState() => (Slider.Minimum, Slider.Maximum, Slider.DecimalPlaces, Slider.Value);

        internal override void RestoreState(object state)
        {
            var (min, max, decimals, value) = ((decimal, decimal, int, decimal))state;
            Slider = new GH_SliderBase { DecimalPlaces = decimals, Maximum = max, Minimum = min, Value = value };
        }
    }

    public sealed class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression)
        {
            Name = name;
            Expression = expression;
        }

        public string Name { get; }
        public string Expression { get; }
        public bool Selected { get; set; }

        /// <summary>The expression's value: a number, true or false, or text (quotes dropped).</summary>
        public IGH_Goo Value
        {
            get
            {
                // Only a plain number, true or false, or text is read here, whereas Grasshopper
                // evaluates the item's expression, so an expression such as 2*3 stays text in this
                // stub but gives a number there.
                string e = (Expression ?? string.Empty).Trim();
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return new GH_Number(d);
                if (bool.TryParse(e, out bool b)) return new GH_Boolean(b);
                return new GH_String(e.Length >= 2 && e[0] == '"' && e[^1] == '"' ? e[1..^1] : e);
            }
        }
    }

    public sealed class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.item)
        {
            string[] names = { "One", "Two", "Three", "Four" };
            for (int i = 0; i < names.Length; i++) ListItems.Add(new GH_ValueListItem(names[i], (i + 1).ToString(CultureInfo.InvariantCulture)));
            SelectItem(0);
        }

        public override Guid ComponentGuid => new("00027467-0d24-4fa7-b178-8dc0ac5f42ec");
        public List<GH_ValueListItem> ListItems { get; } = new();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);

        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
        }

        protected override void CollectOwnData()
        {
            foreach (var item in ListItems.Where(i => i.Selected)) Data.Append(item.Value, new GH_Path(0));
        }

        internal override bool AcceptsInputWires => false;
        internal override SizeF LayoutSize => new SizeF(120, 22);
        internal override object CaptureState() => ListItems.Select(i => (i.Name, i.Expression, i.Selected)).ToList();

        internal override void RestoreState(object state)
        {
            ListItems.Clear();
            foreach (var (name, expression, selected) in (List<(string, string, bool)>)state)
                ListItems.Add(new GH_ValueListItem(name, expression) { Selected = selected });
        }
    }

    public sealed class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new("2e78987b-9dfb-42a2-8b76-3923ac8bd91a");
        public bool Value { get; set; }

        protected override void CollectOwnData() => Data.Append(new GH_Boolean(Value), new GH_Path(0));

        internal override bool AcceptsInputWires => false;
        internal override SizeF LayoutSize => new SizeF(100, 22);
        internal override object CaptureState() => Value;
        internal override void RestoreState(object state) => Value = (bool)state;
    }

    public sealed class GH_ButtonObject : GH_Param<GH_Boolean>
    {
        public GH_ButtonObject() : base("Button", "Button", "Button object with two values", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new("a8b97322-2d53-47cd-905e-b932c3ccd74e");

        /// <summary>
        /// The button always gives false here, with no pressed state; in Grasshopper it gives true
        /// while it is pressed.
        /// </summary>
        protected override void CollectOwnData() => Data.Append(new GH_Boolean(false), new GH_Path(0));

        internal override bool AcceptsInputWires => false;
    }

    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }

        public override Guid ComponentGuid => new("c552a431-af5b-46a9-a8a4-0fcbc27ef596");
        public List<Guid> ObjectIDs { get; private set; } = new();
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

        public void AddObject(Guid id)
        {
            if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id);
        }

        /// <summary>
        /// Does nothing in this stub; in Grasshopper it drops the group's cached outline so that it
        /// is rebuilt.
        /// </summary>
        public void ExpireCaches() { }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ID_Count", ObjectIDs.Count);
            for (int i = 0; i < ObjectIDs.Count; i++) writer.SetString("ID", i, ObjectIDs[i].ToString("D"));
            return true;
        }

        /// <summary>The box around its members, with a margin.</summary>
        internal override RectangleF LayoutBounds(PointF pivot)
        {
            var boxes = ObjectIDs.Select(id => OnPingDocument()?.FindObject(id, true)?.Attributes?.Bounds)
                .Where(b => b.HasValue).Select(b => b.Value).ToList();
            if (boxes.Count == 0) return new RectangleF(pivot, SizeF.Empty);
            var union = boxes.Aggregate(RectangleF.Union);
            union.Inflate(6, 6);
            return union;
        }

        internal override object CaptureState() => (ObjectIDs.ToList(), Colour);
        internal override void RestoreState(object state) => (ObjectIDs, Colour) = ((List<Guid>, Color))state;
    }
}
