// Stand-in for Android.Content.Res (Resources, AssetManager): reads the app's resource folder as the
// build would package it: values/*.xml (string, color, string-array), layout/*.xml, drawable*/ files.
// Ids come from the app's Resource class (nested String, Color, Array, Layout, Id, Drawable, Xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.App;

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }

        readonly Dictionary<int, (string kind, string name)> names = new Dictionary<int, (string, string)>();
        readonly Dictionary<(string, string), int> ids = new Dictionary<(string, string), int>();
        readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        readonly Dictionary<string, string[]> arrays = new Dictionary<string, string[]>();
        string dir;

        internal void Load(string resDir, Type resourceClass)
        {
            dir = resDir;
            foreach (var nested in resourceClass.GetNestedTypes())
                foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                    if (f.FieldType == typeof(int))
                    {
                        var key = (nested.Name.ToLowerInvariant(), f.Name);
                        int id = (int)f.GetValue(null);
                        ids[key] = id;
                        names[id] = key;
                    }
            var valuesDir = Path.Combine(resDir, "values");
            if (!Directory.Exists(valuesDir)) return;
            foreach (var file in Directory.GetFiles(valuesDir, "*.xml"))
                foreach (var e in XDocument.Load(file).Root.Elements())
                {
                    string name = (string)e.Attribute("name"), kind = e.Name.LocalName;
                    if (name == null) continue;
                    if (kind == "string-array" || kind == "array")
                        arrays[name] = e.Elements("item").Select(i => i.Value).ToArray();
                    else
                        values[(kind, name)] = e.Value;
                }
        }

        internal int FindId(string kind, string name) { return ids.TryGetValue((kind, name), out int id) ? id : 0; }

        internal string FindName(int id) { return names.TryGetValue(id, out var n) ? n.name : null; }

        string Name(int id, string kind)
        {
            if (names.TryGetValue(id, out var n) && n.kind == kind) return n.name;
            throw new NotFoundException("Resource ID #0x" + id.ToString("x") + " (" + kind + ")");
        }

        string Value(string kind, string name)
        {
            if (!values.TryGetValue((kind, name), out var v))
                throw new NotFoundException(kind + "/" + name);
            return v.StartsWith("@" + kind + "/") ? Value(kind, v.Substring(kind.Length + 2)) : v;
        }

        public string GetString(int id) { return Unescape(Value("string", Name(id, "string"))); }

        public string[] GetStringArray(int id)
        {
            if (!arrays.TryGetValue(Name(id, "array"), out var items))
                throw new NotFoundException("array #0x" + id.ToString("x"));
            return items.Select(i => i.StartsWith("@string/") ? Unescape(Value("string", i.Substring(8))) : Unescape(i)).ToArray();
        }

        public Android.Graphics.Color GetColor(int id)
        {
            var s = Value("color", Name(id, "color")).Trim().TrimStart('#');
            if (s.Length == 3 || s.Length == 4)
                s = string.Concat(s.Select(c => new string(c, 2)));
            uint argb = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (s.Length == 6) argb |= 0xFF000000;
            return new Android.Graphics.Color(unchecked((int)argb));
        }

        public Android.Graphics.Drawables.Drawable GetDrawable(int id)
        {
            return Android.Graphics.Drawables.Drawable.CreateFromPath(FindFile("drawable", Name(id, "drawable")));
        }

        public XElement GetLayoutXml(int id)
        {
            return XDocument.Load(FindFile("layout", Name(id, "layout"))).Root;
        }

        // drawable/ before drawable-hdpi/ and the like; "name.png", "name.9.png", "name.xml".
        string FindFile(string kind, string name)
        {
            if (dir != null)
                foreach (var d in Directory.GetDirectories(dir, kind + "*").OrderBy(d => d.Length))
                {
                    var f = Directory.GetFiles(d, name + ".*").OrderBy(p => p.Length).FirstOrDefault();
                    if (f != null) return f;
                }
            throw new NotFoundException(kind + "/" + name);
        }

        // aapt's rules: quotes keep white space, otherwise runs of white space become one space;
        // backslash escapes \n, \t, \uXXXX and any other character.
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            bool quoted = false, space = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    if (n == 'u' && i + 4 < s.Length)
                    {
                        sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber));
                        i += 4;
                    }
                    else sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n);
                }
                else if (c == '"') quoted = !quoted;
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    if (!space) sb.Append(' ');
                    space = true;
                    continue;
                }
                else sb.Append(c);
                space = false;
            }
            return quoted || s.IndexOf('"') >= 0 ? sb.ToString() : sb.ToString().Trim();
        }
    }

    public sealed class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName)
        {
            // Reads the file from the directory on disk named by Device.AssetsDirectory, not from
            // the packaged app's assets as Android does.
            return File.OpenRead(Path.Combine(Device.AssetsDirectory ?? "", fileName));
        }
    }
}
