// Stand-in for the Grasshopper host's built-in objects that the project's files name: the slider,
// toggle, panel, group, scribble and cluster, the number param and the Addition component. Each
// saves and reads its own state through the archive, as the host's objects do.
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel.Special
{
    public class GH_NumberSlider : GH_Param
    {
        public GH_NumberSlider() : base("Number Slider", "")
        {
        }

        public override Guid ComponentGuid { get; } = new("b1f0a6c2-53e4-4d0f-9a5e-2c7d81f3e901");

        public decimal CurrentValue { get; set; } = 0.25m;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetDecimal("Value", CurrentValue);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            CurrentValue = reader.GetDecimal("Value");
            return true;
        }
    }

    public class GH_BooleanToggle : GH_Param
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle")
        {
        }

        public override Guid ComponentGuid { get; } = new("b1f0a6c2-53e4-4d0f-9a5e-2c7d81f3e902");

        public bool Value { get; set; }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("ToggleValue", Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Value = reader.GetBoolean("ToggleValue");
            return true;
        }
    }

    public class GH_Panel : GH_Param
    {
        public GH_Panel() : base("Panel", "")
        {
        }

        public override Guid ComponentGuid { get; } = new("b1f0a6c2-53e4-4d0f-9a5e-2c7d81f3e903");

        public string UserText { get; set; } = "";

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("UserText", UserText);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            UserText = reader.GetString("UserText");
            return true;
        }
    }

    /// <summary>A group lists its members by id; a listed member need not be on the canvas.</summary>
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "")
        {
        }

        public override Guid ComponentGuid { get; } = new("b1f0a6c2-53e4-4d0f-9a5e-2c7d81f3e904");

        public List<Guid> ObjectIDs { get; } = new();

        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetDrawingColor("Colour", Colour);
            for (var i = 0; i < ObjectIDs.Count; i++) writer.SetGuid("ID", i, ObjectIDs[i]);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Colour = reader.GetDrawingColor("Colour");
            ObjectIDs.Clear();
            for (var i = 0; reader.ItemExists("ID", i); i++) ObjectIDs.Add(reader.GetGuid("ID", i));
            return true;
        }
    }

    /// <summary>A scribble is placed by its bounds.</summary>
    public class GH_Scribble : GH_DocumentObject
    {
        public GH_Scribble() : base("Scribble", "")
        {
        }

        public override Guid ComponentGuid { get; } = new("b1f0a6c2-53e4-4d0f-9a5e-2c7d81f3e905");

        public string Text { get; set; } = "Double click to edit";

        public override void CreateAttributes() => Attributes = new GH_Attributes(this, writesBounds: true);

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Text", Text);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Text = reader.GetString("Text");
            return true;
        }
    }

    /// <summary>
    /// Unlike a Grasshopper cluster, which wraps a document of its own, this stub cluster holds no
    /// inner document and no params, so it saves only the fields every component saves.
    /// </summary>
    public class GH_Cluster : GH_Component
    {
        public GH_Cluster() : base("Cluster", "Cluster")
        {
        }

        public override Guid ComponentGuid { get; } = new("b1f0a6c2-53e4-4d0f-9a5e-2c7d81f3e906");
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_Param
    {
        public Param_Number(string name, string nickName) : base(name, nickName)
        {
        }

        public override Guid ComponentGuid { get; } = new("b1f0a6c2-53e4-4d0f-9a5e-2c7d81f3e907");
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>The Addition component: inputs A and B, output R.</summary>
    public class GH_AdditionComponent : GH_Component
    {
        public GH_AdditionComponent() : base("Addition", "A+B")
        {
            Params.Input.Add(new Param_Number("A", "A"));
            Params.Input.Add(new Param_Number("B", "B"));
            Params.Output.Add(new Param_Number("Result", "R"));
        }

        public override Guid ComponentGuid { get; } = new("b1f0a6c2-53e4-4d0f-9a5e-2c7d81f3e908");
    }
}
