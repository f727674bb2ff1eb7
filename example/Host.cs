// The host's part: what Grasshopper does for the Finch plug-in, and no more. It loads the plug-in, runs its
// GH_AssemblyPriority, finds its components, reads a definition, solves it on a UI thread of its own (like Rhino's),
// waits for the async components and prints every output tree and runtime message.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Finch.Example
{
    /// <summary>
    /// Drives a Grasshopper document from a small line-based script, standing in for the host.
    /// LoadPlugin fills a static table that maps names to component types, once. Run parses each
    /// line into one of these actions: component creation, wiring, input values, Rhino document
    /// edits, context-menu clicks or solves. Every entry point that touches the document goes
    /// through OnUiThread, which installs a context that posts continuations to
    /// RhinoApp.InvokeOnUiThread; WaitUntil pumps that queue. Input values accumulate per parameter
    /// until the next Solve clears assignedSinceSolve. Print then walks each labelled component and
    /// reports its messages, recorded previews and output trees through the Describe overloads.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Shared by every Host and filled by LoadPlugin; keys are nicknames and full names
        /// compared ignoring case, so a script may use either spelling.
        /// </summary>
        private static readonly Dictionary<string, Type> componentTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Script labels, the left side of "label = Component", mapped to the instances added to
        /// Document; a repeated label replaces only the dictionary entry, not the object already in
        /// Document.
        /// </summary>
        private readonly Dictionary<string, GH_Component> components = new Dictionary<string, GH_Component>();
        /// <summary>
        /// Every literal assigned to an input since its list was last restarted, in order, so
        /// several assignments to one input build a multi-item persistent list.
        /// </summary>
        private readonly Dictionary<IGH_Param, List<object>> values = new Dictionary<IGH_Param, List<object>>();
        /// <summary>
        /// Inputs assigned since the last finished Solve; membership decides whether SetValue
        /// starts a fresh list or appends to the current one.
        /// </summary>
        private readonly HashSet<IGH_Param> assignedSinceSolve = new HashSet<IGH_Param>();
        /// <summary>
        /// Labels named by draw lines; Print records a preview only for these.
        /// </summary>
        private readonly List<string> drawn = new List<string>();
        // The Rhino document as the definition draws it: layers by full path, the current layer, block definitions.
        private readonly Dictionary<string, int> layers = new Dictionary<string, int>();
        /// <summary>
        /// Layer index stamped on text, block contents and instances; it is the full path of the
        /// latest layer line, or 0 before any.
        /// </summary>
        private int currentLayer;
        /// <summary>
        /// Block contents collected from block lines before any definition exists; Insert turns
        /// them into an instance definition on first use.
        /// </summary>
        private readonly Dictionary<string, (List<GeometryBase> Geometry, List<ObjectAttributes> Attributes)> blocks =
            new Dictionary<string, (List<GeometryBase>, List<ObjectAttributes>)>();
        /// <summary>
        /// Block name to instance definition index, so each block is added to the Rhino document
        /// once and later inserts reuse it.
        /// </summary>
        private readonly Dictionary<string, int> definitions = new Dictionary<string, int>();

        public GH_Document Document { get; } = new GH_Document();

        /// <summary>
        /// A type whose name and nickname differ appears here twice.
        /// </summary>
        public static IEnumerable<string> ComponentNames => componentTypes.Keys;

        /// <summary>
        /// Loads the plug-in, runs its GH_AssemblyPriority and finds its components, as Grasshopper does at start.
        /// </summary>
        public static void LoadPlugin(string path)
        {
            // The table is static, so once any plug-in has yielded a component, later calls return
            // at once whatever the path.
            if (componentTypes.Count > 0)
            {
                return;
            }
            // Activator below needs a public parameterless constructor on a concrete type, so
            // every other type is dropped here.
            Type[] types = Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToArray();
            // Priority loaders run before any component is constructed, so whatever they register
            // is in place for the constructors.
            foreach (Type type in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
            {
                ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad();
            }
            // Each component is instantiated only to read its Name and NickName; these instances
            // never enter a document.
            var found = types.Where(t => typeof(GH_Component).IsAssignableFrom(t)).Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();
            foreach (GH_Component component in found)
            {
                componentTypes[component.NickName] = component.GetType();
            }
            // Names are written after nicknames, so when one component's nickname equals another's
            // name (ignoring case), the name wins.
            foreach (GH_Component component in found)
            {
                componentTypes[component.Name] = component.GetType();
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a label no line has created.
        /// </summary>
        public GH_Component this[string label] => components[label];

        /// <summary>
        /// Reads a definition line by line, then solves it.
        /// </summary>
        public void Run(string definition)
        {
            // The whole script runs inside one UI context, so async work started by any line, and
            // the closing solve, continues through the same queue.
            OnUiThread(() =>
            {
                foreach (string raw in definition.Split('\n'))
                {
                    // A '#' anywhere starts a comment, even inside quotes; e.g. 'a.X = 5 # width'
                    // becomes 'a.X = 5'.
                    int comment = raw.IndexOf('#');
                    string line = (comment < 0 ? raw : raw.Substring(0, comment)).Trim();
                    if (line.Length > 0)
                    {
                        Execute(line);
                    }
                }
                // This closing solve runs whether or not the script had solve lines of its own.
                Solve();
            });
        }

        private void Execute(string line)
        {
            // A line takes the first branch that matches, in this order: solve, document command,
            // draw, click, wire ('<-'), input value ('label.input = literal'), then component
            // creation ('label = Name').
            int wire = line.IndexOf("<-", StringComparison.Ordinal);
            int equals = line.IndexOf('=');
            if (line == "solve")
            {
                Solve();
            }
            else if (DocumentLine(line))
            {
            }
            else if (line.StartsWith("draw "))
            {
                // Only the label is kept; the preview is recorded when Print runs, after the
                // solves.
                drawn.Add(line.Substring("draw ".Length).Trim());
            }
            else if (line.StartsWith("click "))
            {
                // The line is split at the first space: 'click a Flip all' gives label 'a' and
                // menu text 'Flip all', spaces kept.
                string click = line.Substring("click ".Length).Trim();
                int space = click.IndexOf(' ');
                Click(click.Substring(0, space), click.Substring(space + 1).Trim());
            }
            else if (wire > 0)
            {
                // E.g. 'b.Curve <- a.Result' adds a's output Result as a source of b's input
                // Curve; repeated lines add further sources.
                var (target, input) = Split(line.Substring(0, wire));
                var (source, output) = Split(line.Substring(wire + 2));
                Param(target, input, true).AddSource(Param(source, output, false));
            }
            else if (equals > 0 && line.Substring(0, equals).Contains('.'))
            {
                // The dot on the left tells 'a.Height = 3', an input value, from 'a = Extrude', a
                // new component.
                var (label, input) = Split(line.Substring(0, equals));
                SetValue(Param(label, input, true), Literal(line.Substring(equals + 1).Trim()));
            }
            else if (equals > 0)
            {
                // The right side is looked up among names and nicknames, ignoring case; the left
                // side becomes the label for every later line.
                string name = line.Substring(equals + 1).Trim();
                if (!componentTypes.TryGetValue(name, out Type type))
                {
                    throw new ArgumentException("No component named " + name);
                }
                var component = (GH_Component)Activator.CreateInstance(type);
                components[line.Substring(0, equals).Trim()] = component;
                Document.AddObject(component, false);
            }
            else
            {
                throw new FormatException("Cannot read the line: " + line);
            }
        }

        private static (string, string) Split(string reference)
        {
            // Splits at the first dot, so 'a.b.c' gives label 'a' and parameter 'b.c'.
            int dot = reference.IndexOf('.');
            return (reference.Substring(0, dot).Trim(), reference.Substring(dot + 1).Trim());
        }

        private IGH_Param Param(string label, string name, bool input)
        {
            // The first parameter whose Name or NickName equals the text exactly wins, with case
            // significant.
            GH_Component component = components[label];
            return (input ? component.Params.Input : component.Params.Output)
                .FirstOrDefault(p => p.Name == name || p.NickName == name)
                ?? throw new ArgumentException(label + " has no " + (input ? "input " : "output ") + name);
        }

        // The first value given to an input after a solve replaces what it had; the next ones add items.
        private void SetValue(IGH_Param param, object value)
        {
            // Example: 'a.X = 1', 'a.X = 2', solve, 'a.X = 3' gives X the data 1,2 and later just
            // 3, because the solve clears assignedSinceSolve and Add returns true again.
            if (assignedSinceSolve.Add(param) || !values.ContainsKey(param))
            {
                values[param] = new List<object>();
            }
            // Persistent data is replaced with the whole list each time, so the input holds every
            // value given since the list restarted.
            values[param].Add(value);
            ((GH_Param)param).SetPersistentData(values[param].ToArray());
        }

        private static object Literal(string text)
        {
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The first word picks a geometry keyword; any other text falls through to
            // quoted-string or number parsing.
            switch (words.Length > 0 ? words[0] : "")
            {
                case "true":
                case "false":
                    // Only the exact text 'true' yields true.
                    return text == "true";
                case "polyline":
                    // 'polyline 0,0 1,0 1,1' gives a PolylineCurve through (0,0,0), (1,0,0),
                    // (1,1,0); a missing z is 0.
                    return new PolylineCurve(words.Skip(1).Select(Point));
                case "point":
                    return Point(words[1]);
                case "box":
                    // The two corner points give an axis-aligned box brep.
                    return Brep.CreateFromBox(new BoundingBox(Point(words[1]), Point(words[2])));
                case "transform":
                    return Placement(words, 1);
                case "color":
                    // 'color 255,128,0' gives an opaque colour; a channel outside 0 to 255 makes
                    // Color.FromArgb throw.
                    int[] rgb = words[1].Split(',').Select(int.Parse).ToArray();
                    return Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                case "plane":
                    // 'plane o x y': the second and third points are taken as direction vectors
                    // from the world origin, not as points on the plane.
                    return new Plane(Point(words[1]), Point(words[2]) - Point3d.Origin, Point(words[3]) - Point3d.Origin);
            }
            // Quotes mark a string and keep its inner spaces; e.g. '"a b"' gives a b.
            if (text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\""))
            {
                return text.Substring(1, text.Length - 2);
            }
            // Parsing uses the invariant culture, so '1.5' reads the same on any machine; text
            // that is not a number stays a plain string.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? (object)number : text;
        }

        // "x,y,z [degrees]" at words[at]: a turn about the world z axis, then a move to the point.
        private static Transform Placement(string[] words, int at)
        {
            // The angle is optional; 'transform 10,0 90' turns 90 degrees, then moves by (10,0,0).
            double degrees = words.Length > at + 1 ? double.Parse(words[at + 1], CultureInfo.InvariantCulture) : 0;
            // The right factor applies first, so a point at (1,0,0) with 90 degrees and a move of
            // 10,0 is turned to (0,1,0) and ends at (10,1,0).
            return Transform.Translation(Point(words[at]) - Point3d.Origin) * Transform.Rotation(degrees * Math.PI / 180, Point3d.Origin);
        }

        private static Point3d Point(string xyz)
        {
            // Two or three comma-separated numbers; fewer than two throws.
            double[] c = xyz.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0);
        }

        // What the user draws in Rhino: units, layers (the last one is current), text objects, block definitions and
        // instances. Through the document's tables, so that its events reach the components as in Rhino.
        private bool DocumentLine(string line)
        {
            // At most three words, so the third keeps the rest of the line with its spaces, such
            // as a text's content or a block's literal.
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // A second word starting with '=' or '<-' means a label that merely looks like a
            // keyword, e.g. 'text = Something', which must reach the component branches.
            if (words.Length < 2 || words[1].StartsWith("=") || words[1].StartsWith("<-"))
            {
                return false;
            }
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            switch (words[0])
            {
                case "units":
                    // The unit name is parsed ignoring case, e.g. 'units millimeters'.
                    doc.ModelUnitSystem = (UnitSystem)Enum.Parse(typeof(UnitSystem), words[1], true);
                    return true;
                case "layer":
                    string path = null;
                    // 'layer A::B' makes A, then B under A, and reuses any level an earlier line
                    // made; the full path A::B becomes current.
                    foreach (string name in words[1].Split(new[] { "::" }, StringSplitOptions.None))
                    {
                        string parent = path;
                        path = path == null ? name : path + "::" + name;
                        if (!layers.ContainsKey(path))
                        {
                            // The parent is looked up by its stored index to get the Id that
                            // ParentLayerId needs; top-level layers get Guid.Empty.
                            var layer = new Layer { Name = name, ParentLayerId = parent == null ? Guid.Empty : doc.Layers.FindIndex(layers[parent]).Id };
                            layers[path] = doc.Layers.Add(layer);
                        }
                    }
                    currentLayer = layers[path];
                    return true;
                case "text":
                    var plane = Plane.WorldXY;
                    plane.Origin = Point(words[1]);
                    // The text has height 1 on a world XY plane at the point; without a third word
                    // it is empty, and surrounding quotes are trimmed.
                    doc.Objects.AddText(words.Length > 2 ? words[2].Trim('"') : "", plane, 1, new ObjectAttributes { LayerIndex = currentLayer });
                    return true;
                case "block":
                    // Each block line adds one object; the first line for a name creates its
                    // lists.
                    if (!blocks.TryGetValue(words[1], out var block))
                    {
                        blocks[words[1]] = block = (new List<GeometryBase>(), new List<ObjectAttributes>());
                    }
                    // Written as 'block door = box 0,0 1,1', the third word starts with '= ',
                    // which is trimmed off.
                    string content = words[2].TrimStart('=').Trim();
                    // A nested insert becomes a reference to another block, whose definition is
                    // made at this point; any other content is parsed as a literal and must be
                    // geometry.
                    block.Geometry.Add(content.StartsWith("insert ") ? Insert(content, out _) : (GeometryBase)Literal(content));
                    // Attributes pair with the geometry by position and carry the layer current at
                    // this line.
                    block.Attributes.Add(new ObjectAttributes { LayerIndex = currentLayer });
                    return true;
                case "insert":
                    // Parsed by Insert, so top-level inserts and inserts nested in a block read
                    // the same way.
                    var reference = Insert(line, out int definition);
                    doc.Objects.AddInstanceObject(definition, reference.Xform, new ObjectAttributes { LayerIndex = currentLayer });
                    return true;
            }
            return false;
        }

        // "insert <block> x,y,z [degrees about z]": the block's definition is made when it is first placed.
        private InstanceReferenceGeometry Insert(string text, out int definition)
        {
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // The definition takes everything collected for the block up to its first insert.
            if (!definitions.TryGetValue(words[1], out definition))
            {
                // A block no block line has named throws here.
                var block = blocks[words[1]];
                definitions[words[1]] = definition = doc.InstanceDefinitions.Add(words[1], "", Point3d.Origin, block.Geometry, block.Attributes);
            }
            // Words from the third on give the placement, e.g. 'insert door 5,0 90' turns 90
            // degrees, then moves to (5,0,0).
            return new InstanceReferenceGeometry(doc.InstanceDefinitions[definition].Id, Placement(words, 2));
        }

        /// <summary>
        /// Draws the component's preview as Grasshopper's viewport does, into a recording display pipeline.
        /// </summary>
        public List<object> Draw(string label)
        {
            var args = new PreviewArgs();
            // Wires are drawn before meshes, and the recorded list keeps that order.
            components[label].DrawViewportWires(args);
            components[label].DrawViewportMeshes(args);
            return args.Display.Drawn;
        }

        /// <summary>
        /// A fresh viewport and pipeline are made for each Draw, so recordings of different
        /// components never mix.
        /// </summary>
        private class PreviewArgs : IGH_PreviewArgs
        {
            public RhinoViewport Viewport { get; } = new RhinoViewport();

            public DisplayPipeline Display { get; } = new DisplayPipeline();
        }

        /// <summary>
        /// Clicks an item of the component's context menu, as a user does.
        /// </summary>
        public void Click(string label, string item)
        {
            // A fresh menu for each click, filled by the component as for a right-click and
            // disposed afterwards.
            using (var menu = new ToolStripDropDown())
            {
                components[label].AppendMenuItems(menu);
                // Only top-level ToolStripMenuItems with exactly this text are searched; a missing
                // item throws.
                menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == item).PerformClick();
            }
        }

        /// <summary>
        /// Keeps the UI thread running (server events, solutions) until the condition holds; false on timeout.
        /// </summary>
        public bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            bool met = false;
            OnUiThread(() =>
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The condition is checked before every round, so one that already holds returns
                // at once; met keeps the result of the last check.
                while (!(met = condition()) && watch.ElapsedMilliseconds < milliseconds)
                {
                    // Pending UI actions run here, including continuations posted through
                    // UiContext; a solution they start then gets only the time left, never a
                    // negative wait.
                    RhinoApp.RunPendingUiAction(100);
                    Document.WaitForSolution((int)Math.Max(0, milliseconds - watch.ElapsedMilliseconds));
                }
            });
            return met;
        }

        /// <summary>
        /// Solves what is expired and waits until the async components are done.
        /// </summary>
        public void Solve()
        {
            OnUiThread(() =>
            {
                // false expires nothing extra, so only objects already expired are recomputed.
                Document.NewSolution(false);
                if (!Document.WaitForSolution(120000))
                {
                    throw new TimeoutException("The solution did not finish in two minutes");
                }
                // Cleared only after a finished solve, so the next value given to an input starts
                // a new list in SetValue.
                assignedSinceSolve.Clear();
            });
        }

        /// <summary>
        /// Runs the action with this thread as Rhino's UI thread: awaits on it continue through the UI queue.
        /// </summary>
        private static void OnUiThread(Action action)
        {
            // The previous context comes back even if the action throws; nested calls, such as Run
            // calling Solve, stack a new UiContext and restore the outer one.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            try
            {
                action();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Post sends every asynchronous continuation to Rhino's UI queue; the inherited Send runs
        /// its callback at once on the calling thread.
        /// </summary>
        private class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => RhinoApp.InvokeOnUiThread(d, state);
        }

        /// <summary>
        /// The items of an output as (path, text).
        /// </summary>
        public List<(string Path, string Text)> Items(string label, string output)
        {
            // VolatileData is the result of the last solve, not the persistent data set by
            // SetValue.
            var data = Param(label, output, false).VolatileData;
            // Each item is paired with its branch path text, e.g. ('{0;1}', '2.5').
            return data.Paths.SelectMany(path => data.get_Branch(path).Cast<IGH_Goo>().Select(goo => (path.ToString(), Describe(goo)))).ToList();
        }

        /// <summary>
        /// The label's runtime messages as "Error: ...", "Warning: ...", "Remark: ...".
        /// </summary>
        public List<string> Messages(string label)
        {
            // Errors come first, then warnings, then remarks; each line starts with the level's
            // enum name.
            var levels = new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark };
            return levels.SelectMany(level => components[label].RuntimeMessages(level).Select(m => level + ": " + m)).ToList();
        }

        public string Print()
        {
            var text = new StringBuilder();
            foreach (var entry in components)
            {
                GH_Component component = entry.Value;
                // The header shows the label, the full component name and, if set, the component's
                // Message in brackets.
                text.AppendLine("== " + entry.Key + " (" + component.Name + ")" + (string.IsNullOrEmpty(component.Message) ? "" : " [" + component.Message + "]"));
                foreach (string message in Messages(entry.Key))
                {
                    text.AppendLine("  " + message);
                }
                if (drawn.Contains(entry.Key))
                {
                    text.AppendLine("  Drawn: " + string.Join(" | ", Draw(entry.Key).Select(Describe)));
                }
                foreach (IGH_Param output in component.Params.Output)
                {
                    text.AppendLine("  " + output.Name + ":");
                    // Grouping by path puts each branch on one line, with its values joined by ' |
                    // '.
                    foreach (var group in Items(entry.Key, output.Name).GroupBy(i => i.Path))
                    {
                        text.AppendLine("    " + group.Key + " " + string.Join(" | ", group.Select(i => i.Text)));
                    }
                }
            }
            return text.ToString();
        }

        public static string Describe(IGH_Goo goo)
        {
            switch (goo)
            {
                case null:
                    return "<null>";
                case GH_Number number:
                    return Number(number.Value);
                case GH_Boolean boolean:
                    return boolean.Value ? "true" : "false";
                case GH_Point point:
                    return "point " + Describe(point.Value);
                case GH_Curve curve:
                    return Describe(curve.Value);
                case GH_Brep brep:
                    // Each loop is turned into a 3D curve; outer loops print 'outer' and every
                    // other kind prints 'inner'.
                    return "brep " + string.Join(" ", brep.Value.Loops.Select(l => (l.LoopType == BrepLoopType.Outer ? "outer " : "inner ") + Describe(l.To3dCurve())));
                case GH_Mesh mesh:
                    BoundingBox box = mesh.Value.GetBoundingBox(true);
                    // E.g. 'mesh 8 vertices 6 faces, box 0,0,0 1,1,1'.
                    return "mesh " + mesh.Value.Vertices.Count + " vertices " + mesh.Value.Faces.Count + " faces, box " + Describe(box.Min) + " " + Describe(box.Max);
                case GH_Plane plane:
                    return "plane " + Describe(plane.Value.Origin) + " x " + Describe(plane.Value.XAxis) + " z " + Describe(plane.Value.ZAxis);
                case GH_Colour colour:
                    return "color " + colour.Value.R + "," + colour.Value.G + "," + colour.Value.B;
                case GH_GeometryGroup group:
                    return "group [" + string.Join(", ", group.Objects.Select(Describe)) + "]";
                default:
                    return goo.ToString();
            }
        }

        public static string Describe(object drawn)
        {
            switch (drawn)
            {
                // A recorded text arrives as a (text, colour, plane, size) tuple; only the plane's
                // origin is printed.
                case ValueTuple<string, Color, Plane, double> text:
                    return "text \"" + text.Item1 + "\" at " + Describe(text.Item3.Origin) + " size " + Number(text.Item4) + " color " + text.Item2.R + "," + text.Item2.G + "," + text.Item2.B;
                case Point3d point:
                    return "point " + Describe(point);
                case Curve curve:
                    return Describe(curve);
                default:
                    // Anything else prints as its type name alone.
                    return drawn.GetType().Name;
            }
        }

        private static string Describe(Curve curve)
        {
            // A curve that is not a polyline prints only its type name, e.g. NurbsCurve.
            return curve.TryGetPolyline(out Polyline polyline) ? "polyline " + string.Join(" ", polyline.Select(Describe)) : curve.GetType().Name;
        }

        private static string Describe(Point3d p) => Number(p.X) + "," + Number(p.Y) + "," + Number(p.Z);

        private static string Describe(Vector3d v) => Number(v.X) + "," + Number(v.Y) + "," + Number(v.Z);

        /// <summary>
        /// Rounding to 6 decimals hides floating error, so 0.30000000000000004 prints as 0.3; the
        /// invariant culture keeps the dot.
        /// </summary>
        private static string Number(double value) => Math.Round(value, 6).ToString(CultureInfo.InvariantCulture);
    }
}
