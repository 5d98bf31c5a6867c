/*
 * Exports a scene, with optional snow, by turning the library's XML into nested dictionaries and
 * serialising them with JavaScriptSerializer. Import reverses this, rebuilding XML from the JSON
 * against the static Form whitelists before Scene.ReadElement and TreeLibrary.ReadSnow see it.
 * Write and Read are the two directions of one mapping. Read checks every key against the Form for
 * its position, so the allowed attributes, child names, per-child counts and text bodies are all
 * declared in the fields below.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace DesktopFir
{
    /// <summary>
    /// A tree and its snow as one JSON object, written after the library's XML forms (Scene.ToElement,
    /// TreeLibrary.WriteSnow): an element becomes an object whose strings are its attributes, whose
    /// arrays are its child elements and whose "value" is its text. The window's place and size and
    /// the renderer stay on this machine. Reading refuses anything outside these forms.
    /// </summary>
    internal static class PortableTreeCodec
    {
        const string Format = "rendano-tree-1";
        /// <summary>
        /// These attributes are removed on export, so window placement and the renderer choice
        /// never travel with a design.
        /// </summary>
        static readonly string[] Local = { "left", "top", "height", "renderer" };
        static readonly string[] StyleKeys = { "tint", "exposure", "contrast", "saturation", "fill" };
        /// <summary>
        /// A style may hold one nested "basis" with the same keys, and that basis has no children
        /// of its own.
        /// </summary>
        static readonly Form Style = new Form(false, StyleKeys).Child("basis", new Form(false, StyleKeys), 1);
        static readonly Form Fir = new Form(false, "version", "snow", "light", "shadows", "base", "baseX", "baseY",
                "snowAmount", "snowShedding", "darkness", "baseScale", "baseRibbonTint")
            .Child("treeStyle", Style, 1).Child("baseStyle", Style, 1)
            .Child("toy", new Form(false, "shape", "color", "x", "y", "marketSource", "legacy", "mirrored", "scale",
                "plane", "lit", "endX", "endY", "pieces", "chain", "brightness", "mode").Child("style", Style, 1), int.MaxValue);
        /// <summary>
        /// Snow masses carry only text and an index: at most three layers, one base and any number
        /// of toys.
        /// </summary>
        static readonly Form Snow = new Form(false).Child("layer", new Form(true, "index"), 3)
            .Child("base", new Form(true), 1).Child("toy", new Form(true, "index"), int.MaxValue);

        /// <summary>
        /// One allowed element shape. Text lets a "value" key set the element's text, Attributes
        /// lists the permitted names, and Children maps each child name to its form and the most
        /// occurrences allowed.
        /// </summary>
        sealed class Form
        {
            internal readonly bool Text;
            internal readonly string[] Attributes;
            internal readonly Dictionary<string, KeyValuePair<Form, int>> Children = new Dictionary<string, KeyValuePair<Form, int>>();
            internal Form(bool text, params string[] attributes) { Text = text; Attributes = attributes; }
            internal Form Child(string name, Form form, int most) { Children[name] = new KeyValuePair<Form, int>(form, most); return this; }
        }

        /// <summary>
        /// Input longer than 1310720 characters or nested deeper than 16 levels makes
        /// deserialisation fail, and ImportWithSnow reports that as an invalid design.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 1310720, RecursionLimit = 16 }; }

        static InvalidDataException Invalid() { return new InvalidDataException("Invalid tree design."); }

        internal static string ExportWithSnow(Scene scene, FirSnow.Accumulation snow)
        {
            if (scene == null) throw new ArgumentNullException("scene");
            XElement fir = scene.ToElement();
            foreach (string name in Local) fir.SetAttributeValue(name, null);
            var data = new Dictionary<string, object> { { "format", Format }, { "fir", Write(fir) } };
            if (snow != null) data.Add("snow", Write(TreeLibrary.WriteSnow(scene, snow)));
            return Json().Serialize(data);
        }

        static Dictionary<string, object> Write(XElement node)
        {
            var data = node.Attributes().ToDictionary(a => a.Name.LocalName, a => (object)a.Value);
            foreach (var group in node.Elements().GroupBy(e => e.Name.LocalName))
                data.Add(group.Key, group.Select(Write).ToArray());
            // Only leaf elements get a "value"; an element with children keeps just its attributes
            // and child arrays.
            if (!node.HasElements && node.Value.Length > 0) data.Add("value", node.Value);
            return data;
        }

        internal static PortableTreeDesign ImportWithSnow(string text)
        {
            Dictionary<string, object> data;
            try { data = Json().DeserializeObject(text ?? "") as Dictionary<string, object>; }
            catch (ArgumentException) { throw Invalid(); }
            catch (InvalidOperationException) { throw Invalid(); }
            object value;
            // The top object must hold exactly "format" equal to the constant and "fir", plus an
            // optional "snow"; any other key refuses the design.
            if (data == null || !data.TryGetValue("format", out value) || !Format.Equals(value)
                || !data.TryGetValue("fir", out value) || data.Keys.Any(key => key != "format" && key != "fir" && key != "snow"))
                throw Invalid();
            XElement fir = Read(value, "fir", Fir);
            var design = new PortableTreeDesign { Scene = Scene.ReadElement(fir) };
            // The reader skips what it cannot place; here that refuses the design, and it keeps
            // the snow's toy indices pointing at the same decorations.
            if (design.Scene.Items.Count != fir.Elements("toy").Count()) throw Invalid();
            if (!data.TryGetValue("snow", out value)) return design;
            XElement cover = Read(value, "snowCover", Snow);
            var seen = new HashSet<string>();
            foreach (XElement mass in cover.Elements()) {
                int index = 0;
                double number;
                // A non-base mass needs a digits-only index (NumberStyles.None allows no sign or
                // spaces), below 3 for a layer or below the toy count for a toy. Its name and
                // index must also be new, so a second "toy 2" is refused.
                if (mass.Name != "base" && (!int.TryParse((string)mass.Attribute("index"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out index)
                    || index >= (mass.Name == "layer" ? 3 : design.Scene.Items.Count) || !seen.Add(mass.Name + " " + index)))
                    throw Invalid();
                // Every space-separated value must be a finite invariant-culture number before
                // ReadSnow reads the cover.
                foreach (string item in mass.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (!double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                        || !Scene.IsFinite(number)) throw Invalid();
            }
            design.Snow = TreeLibrary.ReadSnow(cover, design.Scene);
            return design;
        }

        static XElement Read(object value, string name, Form form)
        {
            var data = value as Dictionary<string, object>;
            if (data == null) throw Invalid();
            var node = new XElement(name);
            foreach (var pair in data) {
                var text = pair.Value as string;
                var list = pair.Value as IList;
                KeyValuePair<Form, int> child;
                // Each key must be one of three things: an allowed attribute holding a
                // control-free string of at most 64 characters; "value" text where the form takes
                // text; or a non-empty array within the child's limit, whose items are read
                // recursively. Anything else, including numbers, booleans and unknown keys,
                // throws.
                if (text != null && form.Attributes.Contains(pair.Key) && text.Length <= 64 && !text.Any(char.IsControl))
                    node.SetAttributeValue(pair.Key, text);
                else if (text != null && form.Text && pair.Key == "value")
                    node.Value = text;
                else if (list != null && form.Children.TryGetValue(pair.Key, out child) && list.Count > 0 && list.Count <= child.Value)
                    foreach (object item in list) node.Add(Read(item, pair.Key, child.Key));
                else throw Invalid();
            }
            return node;
        }
    }
}
