/*
 * Builds a CNC toolpath value from a required curve plus whichever optional inputs are currently
 * shown on the component. SolveInstance rejects a null or invalid curve. It then reads each shown
 * optional input by name into a case-insensitive dictionary, unwrapping Grasshopper goo into plain
 * values. The two command inputs are located by index, read as lists and flattened into ordered
 * ICommand lists under their own keys. The curve, the dictionary and the Cnc type are packed into
 * ToolpathData and sent to the single output.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Toolpaths.Cnc.Components.Base;
using Toolpaths.Cnc.Properties;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;

namespace Toolpaths.Cnc.Components
{
	/// <summary>
	/// Grasshopper component that packs a curve and whichever optional inputs are currently shown
	/// into a ToolpathData of type Cnc.
	/// </summary>
	public class CncToolpath_Component : VariableParameterComponent
	{
		/// <summary>
		/// Catalogue of optional inputs the component can show; SolveInstance reads only those
		/// whose Name matches a current input, so an entry's Name is both the input name and the
		/// dictionary key its value is stored under.
		/// </summary>
		private readonly IGH_Param[] _allParameters =
		{
			new Grasshopper.Kernel.Parameters.Param_String { Name = "Entry", NickName = "Entry", Description = "Entry strategy type ('Plunge' or 'Ramp').", Optional = true },
			new Grasshopper.Kernel.Parameters.Param_String { Name = "Exit", NickName = "Exit", Description = "Exit strategy type ('None' or 'Ramp').", Optional = true },
			new Grasshopper.Kernel.Parameters.Param_Number { Name = "EntryFeedrate", NickName = "EntryFeedrate", Description = "Feedrate for entry moves on this toolpath (mm/min).", Optional = true },
			new Grasshopper.Kernel.Parameters.Param_Point { Name = "Retract Reference", NickName = "RetractRef", Description = "An absolute reference point defining the Z height for linking moves.", Optional = true },
			new Grasshopper.Kernel.Parameters.Param_Number { Name = "RampAngle", NickName = "RampAngle", Description = "Angle of the entry/exit ramp in degrees.", Optional = true },
			new Grasshopper.Kernel.Parameters.Param_Number { Name = "RampLength", NickName = "RampLength", Description = "Length of the entry/exit ramp.", Optional = true },
			new Grasshopper.Kernel.Parameters.Param_String { Name = "Name", NickName = "Name", Description = "Optional name for the toolpath.", Optional = true },
			new Grasshopper.Kernel.Parameters.Param_Number { Name = "ExtendAtStart", NickName = "ExtendStart", Description = "Distance to extend the toolpath at the start.", Optional = true },
			new Grasshopper.Kernel.Parameters.Param_Number { Name = "ExtendAtEnd", NickName = "ExtendEnd", Description = "Distance to extend the toolpath at the end.", Optional = true },
			new CommandParameter { Name = "Commands Pre", NickName = "CmdPre", Description = "Commands to emit before this path.", Optional = true, Access = GH_ParamAccess.list },
			new CommandParameter { Name = "Commands Post", NickName = "CmdPost", Description = "Commands to emit after this path.", Optional = true, Access = GH_ParamAccess.list }
		};

		protected override IGH_Param[] AllParameters => _allParameters;

		/// <summary>
		/// Returns 1, the index right after Curve, which is the only input registered in
		/// RegisterInputParams.
		/// </summary>
		protected override int FirstMutableInputParamIndex => 1;

		public CncToolpath_Component()
			: base("CNC Toolpath", "CNC Toolpath", "Creates a toolpath for CNC milling from a curve and parameters.", "Toolpaths", "CNC") {}

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			pManager.AddCurveParameter("Curve", "Curve", "The geometry of the toolpath.", GH_ParamAccess.item);
		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
			pManager.AddParameter(new ToolpathParameter(), "Toolpath", "T", "The created toolpath.", GH_ParamAccess.item);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			// 1) Geometry
			Rhino.Geometry.Curve curve = null;
			// Stops with no output when no curve arrives; the error below covers a curve that
			// arrived but is null or invalid.
			if (!DA.GetData("Curve", ref curve)) return;

			// Validation: null or invalid curve
			if (curve == null || !curve.IsValid)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input curve is null or invalid.");
				return;
			}
			// Warning: extremely short curve
			if (curve.GetLength() <= 1e-6)
			{
				// Only a warning: a curve of length 1e-6 or less still produces a toolpath.
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve length is near zero; resulting toolpath may be degenerate.");
			}

			// 2) Gather dynamic input parameters
			var parametersData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
			// Matching is by exact Name against the current inputs, so a hidden optional input
			// adds no key at all rather than a null entry.
			foreach (var p in AllParameters)
			{
				if (Params.Input.Any(x => x.Name == p.Name))
				{
					object o = null;
					if (p.Name != "Feedrate" && DA.GetData(p.Name, ref o))
					{
						var goo = o as Grasshopper.Kernel.Types.IGH_Goo;
						if (goo != null)
						{
							// ScriptVariable unwraps goo to its plain value, so a GH_Number
							// holding 12.5 is stored as the double 12.5; a null result leaves the
							// key absent.
							var v = goo.ScriptVariable();
							if (v != null) parametersData[p.Name] = v;
						}
						else if (o != null)
						{
							parametersData[p.Name] = o;
						}
					}
				}
			}

			// 3) Gather command lists separately to preserve order
			var preCommands = new List<CommandGoo>();
			var postCommands = new List<CommandGoo>();
			// An index stays -1 when its input is not shown; that list is then never read and
			// stays empty.
			int idxPre = -1, idxPost = -1;
			for (int i = 0; i < Params.Input.Count; i++)
			{
				string nm = Params.Input[i].Name;
				if (nm == "Commands Pre") idxPre = i;
				else if (nm == "Commands Post") idxPost = i;
			}
			if (idxPre >= 0) DA.GetDataList(idxPre, preCommands);
			if (idxPost >= 0) DA.GetDataList(idxPost, postCommands);

			// 4) Flatten nested command lists in order
			var cmdsPre = new List<ICommand>();
			// Each CommandGoo can carry several commands, and null goo or a null Value is skipped;
			// for example, inputs [goo(A,B), null, goo(C)] give [A, B, C].
			foreach (var goo in preCommands) if (goo?.Value != null) cmdsPre.AddRange(goo.Value);
			var cmdsPost = new List<ICommand>();
			foreach (var goo in postCommands) if (goo?.Value != null) cmdsPost.AddRange(goo.Value);

			// 5) Attach only non-empty lists, preserving user order
			if (cmdsPre.Count > 0) parametersData["CommandsPre"] = cmdsPre;
			// An empty list adds no key, so a missing CommandsPre or CommandsPost key means no
			// commands were given; these keys have no space, unlike the input names.
			if (cmdsPost.Count > 0) parametersData["CommandsPost"] = cmdsPost;

			// 6) Construct & set
			var data = new ToolpathData(
				path: curve,
				parameters: parametersData,
				type: ToolpathType.Cnc,
				segmentLength: 0.0,
				applyBedMesh: false
			);
			// Index 0 is the single Toolpath output registered in RegisterOutputParams.
			DA.SetData(0, new ToolpathGoo(data));
		}

		/// <summary>
		/// Offers fixed choices for the Entry and Exit inputs; each item's expression is a quoted
		/// literal, so the chosen value arrives as the string Plunge, Ramp or None.
		/// </summary>
		protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
			=> new Dictionary<string, List<GH_ValueListItem>>(StringComparer.InvariantCultureIgnoreCase)
			{
				{ "Entry", new List<GH_ValueListItem> { new GH_ValueListItem("Plunge", "\"Plunge\""), new GH_ValueListItem("Ramp", "\"Ramp\"") } },
				{ "Exit",   new List<GH_ValueListItem> { new GH_ValueListItem("None", "\"None\""),   new GH_ValueListItem("Ramp", "\"Ramp\"") } }
			};

		protected override Bitmap Icon => Resources.CNC_toolpath_icon;

		public override Guid ComponentGuid => new Guid("a1d5a8a0-a8b1-4f33-8a1a-2b3b4b5b6b7c");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
