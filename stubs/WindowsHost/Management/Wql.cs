// Stand-in for the WMI query engine (WQL): SELECT props|* FROM class [WHERE ...] with =, <>, !=,
// <, >, <=, >=, LIKE, IS [NOT] NULL, NOT, AND, OR and parentheses; ASSOCIATORS OF {Class.Key='v'}
// [WHERE ResultClass = c AssocClass = a]; and object paths (Class.Key='v', Class=@). It runs over
// the instances of a namespace's data file (see MachineData).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.Management
{
    internal class Wql
    {
        readonly List<string> tokens = new List<string>(); // literals keep their quote: "'text"
        int pos;

        public string ClassName;
        public List<string> Select;           // null for *
        public Func<JObject, bool> Where = o => true;
        public Dictionary<string, string> Conditions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name = value pairs ANDed at top level
        public Wql Source;                    // ASSOCIATORS OF {Source}
        public Dictionary<string, object> Keys; // object path keys; empty for Class=@

        Wql(string text)
        {
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder().Append('\'');
                    for (i++; i < text.Length && text[i] != c; i++)
                        sb.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
                    tokens.Add(sb.ToString()); i++;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1]))
                {
                    int s = i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.' && char.IsDigit(text[s]))) i++;
                    tokens.Add(text.Substring(s, i - s));
                }
                else if (c == '{')
                {
                    int e = text.IndexOf('}', i);
                    if (e < 0) throw Invalid();
                    tokens.Add("{" + text.Substring(i + 1, e - i - 1)); i = e + 1;
                }
                else
                {
                    var two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                    var op = two == "<>" || two == "!=" || two == "<=" || two == ">=" ? two : c.ToString();
                    tokens.Add(op); i += op.Length;
                }
            }
        }

        static ManagementException Invalid() => new ManagementException("Invalid query ");

        string Peek => pos < tokens.Count ? tokens[pos] : "";
        bool Is(string word) => Peek.Equals(word, StringComparison.OrdinalIgnoreCase);
        string Next() { if (pos >= tokens.Count) throw Invalid(); return tokens[pos++]; }
        void Expect(string word) { if (!Next().Equals(word, StringComparison.OrdinalIgnoreCase)) throw Invalid(); }
        string Name() { var n = Next(); if (!(char.IsLetter(n[0]) || n[0] == '_')) throw Invalid(); return n; }

        public static Wql Parse(string text)
        {
            var q = new Wql(text ?? "");
            if (q.Is("ASSOCIATORS"))
            {
                q.pos++; q.Expect("OF");
                var path = q.Next();
                if (path[0] != '{') throw Invalid();
                q.Source = Path(path.Substring(1));
                if (q.Is("WHERE"))
                    for (q.pos++; q.pos < q.tokens.Count;)
                    {
                        var key = q.Name(); q.Expect("=");
                        q.Conditions[key] = q.Next().TrimStart('\'');
                    }
            }
            else
            {
                q.Expect("SELECT");
                if (q.Is("*")) q.pos++;
                else
                {
                    q.Select = new List<string> { q.Name() };
                    while (q.Is(",")) { q.pos++; q.Select.Add(q.Name()); }
                }
                q.Expect("FROM");
                q.ClassName = q.Name();
                if (q.Is("WHERE")) { q.pos++; q.Where = q.Or(true); }
            }
            if (q.pos != q.tokens.Count) throw Invalid();
            return q;
        }

        /// <summary>Parses an object path "Class.Key='v',Key2=3" or "Class=@" (namespace already cut off).</summary>
        public static Wql Path(string text)
        {
            var q = new Wql(text);
            q.ClassName = q.Name();
            q.Keys = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (q.Is("=")) { q.pos++; q.Expect("@"); }
            else
                while (q.pos < q.tokens.Count)
                {
                    if (q.Is(".") || q.Is(",")) q.pos++;
                    var key = q.Name(); q.Expect("=");
                    q.Keys[key] = Literal(q.Next());
                }
            return q;
        }

        Func<JObject, bool> Or(bool top)
        {
            var left = And(top);
            while (Is("OR")) { pos++; var l = left; var r = And(false); left = o => l(o) || r(o); if (top) Conditions.Clear(); }
            return left;
        }

        Func<JObject, bool> And(bool top)
        {
            var left = Not(top);
            while (Is("AND")) { pos++; var l = left; var r = Not(top); left = o => l(o) && r(o); }
            return left;
        }

        Func<JObject, bool> Not(bool top)
        {
            if (Is("NOT")) { pos++; var inner = Not(false); return o => !inner(o); }
            if (Is("(")) { pos++; var inner = Or(false); Expect(")"); return inner; }
            var name = Name();
            if (Is("IS"))
            {
                pos++;
                bool not = Is("NOT"); if (not) pos++;
                Expect("NULL");
                return o => (Value(o, name) == null) != not;
            }
            var op = Next().ToUpperInvariant();
            var literal = Literal(Next());
            if (top && op == "=") Conditions[name] = literal?.ToString();
            if (op == "LIKE")
            {
                var regex = new Regex("^" + Regex.Replace(literal?.ToString() ?? "", @"\[[^\]]*\]|%|_|[^\[%_]+",
                    m => m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value[0] == '[' ? m.Value.Replace("^", "\\^").Replace("[\\^", "[^") : Regex.Escape(m.Value)) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return o => Value(o, name) is object v && regex.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return o =>
            {
                var v = Value(o, name);
                if (v == null || literal == null) return false;
                int cmp = Compare(v, literal);
                switch (op)
                {
                    case "=": return cmp == 0;
                    case "<>": case "!=": return cmp != 0;
                    case "<": return cmp < 0;
                    case ">": return cmp > 0;
                    case "<=": return cmp <= 0;
                    case ">=": return cmp >= 0;
                    default: throw Invalid();
                }
            };
        }

        static object Value(JObject o, string name) => MachineData.ToValue(MachineData.Property(o, name));

        static object Literal(string token)
        {
            if (token[0] == '\'') return token.Substring(1);
            if (token.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (token.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            throw Invalid();
        }

        /// <summary>Numbers compare as numbers, booleans as booleans, the rest as text ignoring case.</summary>
        public static int Compare(object value, object literal)
        {
            if (value is bool b) return b.CompareTo(literal is bool lb ? lb : Convert.ToString(literal) is string s && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)));
            if (literal is double d && double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v.CompareTo(d);
            return string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(literal, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the instance is the one this object path names.</summary>
        public bool Names(JObject instance) => Keys.All(k => Value(instance, k.Key) is object v && Compare(v, k.Value) == 0);

        /// <summary>Runs the query over a namespace's data: the matching instances with their class names.</summary>
        public List<KeyValuePair<string, JObject>> Run(JObject data, string ns)
        {
            if (Source != null) return Associators(data);
            if (ClassName.Equals("__namespace", StringComparison.OrdinalIgnoreCase))
                return MachineData.ChildNamespaces(ns).Select(n => new KeyValuePair<string, JObject>("__NAMESPACE", new JObject { ["Name"] = n }))
                    .Where(p => Where(p.Value)).ToList();
            var instances = MachineData.Instances(data, ClassName) ?? throw new ManagementException("Invalid class ");
            return instances.OfType<JObject>().Where(Where).Select(o => new KeyValuePair<string, JObject>(ClassName, o)).ToList();
        }

        /// <summary>An association is an instance whose string properties hold object paths
        /// ("Class.Key=value", the value as written, without escapes). The objects associated
        /// with the source are those the other paths of each association naming the source lead to.</summary>
        List<KeyValuePair<string, JObject>> Associators(JObject data)
        {
            Conditions.TryGetValue("AssocClass", out var assocClass);
            Conditions.TryGetValue("ResultClass", out var resultClass);
            var result = new List<KeyValuePair<string, JObject>>();
            foreach (var cls in data.Properties())
            {
                if (assocClass != null && !cls.Name.Equals(assocClass, StringComparison.OrdinalIgnoreCase) || !(cls.Value is JArray instances)) continue;
                foreach (var assoc in instances.OfType<JObject>())
                {
                    var refs = assoc.Properties().Select(p => Reference(data, p.Value)).Where(r => r.Value != null).ToList();
                    if (!refs.Any(r => r.Key.Equals(Source.ClassName, StringComparison.OrdinalIgnoreCase) && Source.Names(r.Value))) continue;
                    foreach (var r in refs)
                        if (!(r.Key.Equals(Source.ClassName, StringComparison.OrdinalIgnoreCase) && Source.Names(r.Value))
                            && (resultClass == null || r.Key.Equals(resultClass, StringComparison.OrdinalIgnoreCase))
                            && !result.Any(x => ReferenceEquals(x.Value, r.Value)))
                            result.Add(r);
                }
            }
            return result;
        }

        static KeyValuePair<string, JObject> Reference(JObject data, JToken value)
        {
            var m = value.Type == JTokenType.String ? Regex.Match((string)value, @"^(\w+)\.(\w+)=(['""]?)(.*)\3$") : Match.Empty;
            if (!m.Success) return default(KeyValuePair<string, JObject>);
            var target = MachineData.Instances(data, m.Groups[1].Value)?.OfType<JObject>()
                .FirstOrDefault(o => Value(o, m.Groups[2].Value) is object v && Compare(v, m.Groups[4].Value) == 0);
            return new KeyValuePair<string, JObject>(m.Groups[1].Value, target);
        }
    }
}
