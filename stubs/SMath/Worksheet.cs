// Stand-in for the math-worksheet host program (not the host itself): reads worksheet text,
// loads the plug-ins and runs the lines, so the console and the tests take the same path.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SMath.Extensibility;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Worksheet
{
    /// <summary>
    /// One expression, lowest to highest precedence: relations, + -, * /, unary -, ^ (right
    /// associative), postfix v[i], then numbers, 'units, "text", names, calls and brackets.
    /// </summary>
    public sealed class WorksheetParser
    {
        private static readonly string[] Relations = { "=", "≡", "<", ">", "≤", "≥" };
        private readonly string text;
        private int position;
        private string token;

        private WorksheetParser(string text) { this.text = text; Next(); }

        public static Entry Parse(string text)
        {
            WorksheetParser parser = new WorksheetParser(text);
            Entry result = parser.Relation();
            if (parser.token != null) throw parser.Error();
            return result;
        }

        private Entry Relation()
        {
            Entry left = Sum();
            if (!Relations.Contains(token)) return left;
            string relation = Take();
            return new Entry(relation, TermType.Operator, left, Sum());
        }

        private Entry Sum()
        {
            Entry result = Product();
            while (token == "+" || token == "-") { string operation = Take(); result = new Entry(operation, TermType.Operator, result, Product()); }
            return result;
        }

        private Entry Product()
        {
            Entry result = Unary();
            while (token == "*" || token == "/") { string operation = Take(); result = new Entry(operation, TermType.Operator, result, Unary()); }
            return result;
        }

        private Entry Unary()
        {
            if (token != "-") return Power();
            Take();
            return new Entry("-", TermType.Operator, Unary());
        }

        private Entry Power()
        {
            Entry result = Postfix();
            if (token != "^") return result;
            Take();
            return new Entry("^", TermType.Operator, result, Unary());
        }

        private Entry Postfix()
        {
            Entry result = Primary();
            while (token == "[")
            {
                Take();
                result = new Entry("el", TermType.Function, result, Relation());
                Expect("]");
            }
            return result;
        }

        private Entry Primary()
        {
            if (token == "(")
            {
                Take();
                Entry inner = Relation();
                Expect(")");
                return new Entry("(", TermType.Bracket, inner);
            }
            if (token == null || !(char.IsLetterOrDigit(token[0]) || "_.'\"".IndexOf(token[0]) >= 0)) throw Error();
            string name = Take();
            if (token != "(" || !(char.IsLetter(name[0]) || name[0] == '_')) return new Entry(name);
            Take();
            List<Entry> arguments = new List<Entry> { Relation() };
            while (token == ";") { Take(); arguments.Add(Relation()); }
            Expect(")");
            return new Entry(name, TermType.Function, arguments.ToArray());
        }

        private void Expect(string expected)
        {
            if (token != expected) throw Error();
            Take();
        }

        private string Take()
        {
            string taken = token;
            Next();
            return taken;
        }

        private GeneralException Error()
        {
            return new GeneralException(Errors.ArgumentUnknown, token == null ? "The expression ends too early." : "Unexpected " + token + " in the expression.");
        }

        private void Next()
        {
            while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
            if (position == text.Length) { token = null; return; }
            int start = position;
            char first = text[position++];
            if (char.IsDigit(first) || (first == '.' && position < text.Length && char.IsDigit(text[position])))
            {
                while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.')) position++;
                if (position < text.Length && (text[position] == 'e' || text[position] == 'E'))
                {
                    int mark = position++;
                    if (position < text.Length && (text[position] == '+' || text[position] == '-')) position++;
                    if (position < text.Length && char.IsDigit(text[position])) while (position < text.Length && char.IsDigit(text[position])) position++;
                    else position = mark;
                }
            }
            else if (first == '"')
            {
                int end = text.IndexOf('"', position);
                if (end < 0) throw new GeneralException(Errors.ArgumentUnknown, "A text has no closing quote.");
                position = end + 1;
            }
            else if (char.IsLetter(first) || first == '_' || first == '\'')
                while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_')) position++;
            else if ((first == '<' || first == '>') && position < text.Length && text[position] == '=')
            {
                position++;
                token = first == '<' ? "≤" : "≥";
                return;
            }
            token = text.Substring(start, position - start);
        }
    }

    /// <summary>Runs worksheet lines against one Store: name := expr, f(a; b) := expr and expr =.</summary>
    public sealed class WorksheetRunner : IDisposable
    {
        private readonly List<IPluginLowLevelEvaluationFast> plugins = new List<IPluginLowLevelEvaluationFast>();

        public Store Store { get; } = new Store(null);
        public SessionProfile Profile { get; } = new SessionProfile();

        /// <summary>Creates every class implementing IPluginLowLevelEvaluationFast in the DLLs of the folder.</summary>
        public static List<IPluginLowLevelEvaluationFast> LoadPlugins(string folder)
        {
            List<IPluginLowLevelEvaluationFast> found = new List<IPluginLowLevelEvaluationFast>();
            foreach (string path in Directory.GetFiles(folder, "*.dll").OrderBy(path => path, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(path).GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(type => type != null).ToArray(); }
                catch (BadImageFormatException) { continue; }
                catch (FileLoadException) { continue; }
                foreach (Type type in types)
                    if (type.IsClass && !type.IsAbstract && typeof(IPluginLowLevelEvaluationFast).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                        found.Add((IPluginLowLevelEvaluationFast)Activator.CreateInstance(type));
            }
            return found;
        }

        public void Register(IPluginLowLevelEvaluationFast plugin)
        {
            plugin.Initialize();
            Store.AddPlugin(plugin, plugin.GetTermsHandled(new SessionProfile()));
            plugins.Add(plugin);
        }

        public void Run(TextReader input, TextWriter output)
        {
            for (string line = input.ReadLine(); line != null; line = input.ReadLine())
            {
                string printed = RunLine(line);
                if (printed != null) { output.WriteLine(printed); output.Flush(); }
            }
        }

        /// <summary>Runs one line; returns what it prints, or null.</summary>
        public string RunLine(string line)
        {
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal)) return null;
            int define = text.IndexOf(":=", StringComparison.Ordinal);
            bool evaluate = define < 0 && text.EndsWith("=", StringComparison.Ordinal);
            if (evaluate) text = text.Substring(0, text.Length - 1).TrimEnd();
            try
            {
                if (define >= 0) { Define(WorksheetParser.Parse(text.Substring(0, define)), WorksheetParser.Parse(text.Substring(define + 2))); return null; }
                if (!evaluate) throw new GeneralException(Errors.ArgumentUnknown, "A line is name := expression or expression =.");
                Store.Cancel = false;
                return text + " = " + Format(Computation.NumericCalculation(WorksheetParser.Parse(text), Store));
            }
            catch (GeneralException ex) { return text + " = error: " + ex.GetErrorText(Profile); }
            catch (InterruptCalculationException) { return text + " = interrupted"; }
        }

        public static string Format(TNumber value)
        {
            TMatrix matrix = value.obj as TMatrix;
            if (matrix != null)
                return "[" + string.Join("; ", Enumerable.Range(0, matrix.GetLength(0)).Select(row =>
                    string.Join(", ", Enumerable.Range(0, matrix.GetLength(1)).Select(column => Format(matrix[row, column]))))) + "]";
            TDouble number = value.obj as TDouble;
            if (number != null && number.isText) return number.Text;
            string digits = value.obj.ToDouble().ToString("G10", CultureInfo.InvariantCulture);
            return value.obj.HasUnits ? digits + " " + value.obj.Units : digits;
        }

        public void Dispose()
        {
            foreach (IPluginLowLevelEvaluationFast plugin in plugins) plugin.Dispose();
        }

        private void Define(Entry left, Entry value)
        {
            bool plain = IsName(left);
            if (!plain && !(left.Type == TermType.Function && left.Items.All(IsName)))
                throw new GeneralException(Errors.ArgumentUnknown, "The left side of := is a name or name(parameters).");
            if (plain) Store.AddDefinition(left.Text, value);
            else Store.AddFunction(left.Text, left.Items.Select(item => item.Text).ToArray(), value);
        }

        private static bool IsName(Entry entry)
        {
            return entry.Type == TermType.Operand && !MathMethods.IsTextOrNumber(entry) && !entry.Text.StartsWith("'", StringComparison.Ordinal);
        }
    }
}
