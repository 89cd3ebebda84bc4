// Stand-in for the math-worksheet host program (not the host itself): the worksheet store and
// the numeric evaluator that runs the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using SMath.Extensibility;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SMath.Math.Symbolic
{
    public static class Functions
    {
        public const string Mat = "mat";
        public const string Sys = "sys";
    }
}

namespace SMath.Math
{
    public enum OptimizationType { Numeric }

    public sealed class Definition
    {
        internal Definition(Entry result, string[] parameters) { Result = result; Parameters = parameters; }
        /// <summary>The right-hand side as written.</summary>
        public Entry Result { get; }
        public bool IsFunction { get { return Parameters != null; } }
        internal string[] Parameters { get; }
    }

    /// <summary>Definitions of a worksheet or of a nested evaluation; lookups go on through the parent chain.</summary>
    public sealed class Store : IDisposable
    {
        private readonly Store parent;
        private readonly Dictionary<string, Definition> definitions = new Dictionary<string, Definition>(StringComparer.Ordinal);
        private readonly Dictionary<string, IPluginLowLevelEvaluationFast> plugins;
        private volatile bool cancel, aborted;

        public Store(Store parent)
        {
            this.parent = parent;
            plugins = parent == null ? new Dictionary<string, IPluginLowLevelEvaluationFast>(StringComparer.Ordinal) : parent.plugins;
        }

        public OptimizationType Optimization { get; set; }
        public bool IgnoreUnits { get; set; }
        /// <summary>The names of the definitions that evaluations in this store read.</summary>
        public List<string> RegionDependencies { get; } = new List<string>();
        public bool Cancel { get { return cancel || (parent != null && parent.Cancel); } set { cancel = value; } }
        public bool ActionAborted { get { return aborted || (parent != null && parent.ActionAborted); } set { aborted = value; } }

        /// <summary>An operand is looked up by name, a function by name and argument count.</summary>
        public bool Contains(Entry entry, out Definition definition)
        {
            string key = Key(entry.Text, entry.Type == TermType.Function ? entry.ArgsCount : -1);
            for (Store store = this; store != null; store = store.parent)
                if (store.definitions.TryGetValue(key, out definition)) return true;
            definition = null;
            return false;
        }

        public void AddDefinition(string name, Entry value) { definitions[Key(name, -1)] = new Definition(value, null); }
        public void AddFunction(string name, string[] parameters, Entry body) { definitions[Key(name, parameters.Length)] = new Definition(body, parameters); }

        public void AddPlugin(IPluginLowLevelEvaluationFast plugin, TermInfo[] terms)
        {
            foreach (TermInfo term in terms) plugins[Key(term.Text, term.Arguments.Length)] = plugin;
        }

        internal IPluginLowLevelEvaluationFast Plugin(string name, int count)
        {
            IPluginLowLevelEvaluationFast plugin;
            plugins.TryGetValue(Key(name, count), out plugin);
            return plugin;
        }

        public void Dispose() { }

        private static string Key(string name, int count) { return count < 0 ? name : name + "/" + count.ToString(CultureInfo.InvariantCulture); }
    }

    public static class MathMethods
    {
        public static bool IsTextOrNumber(Entry entry)
        {
            if (entry.Type != TermType.Operand || entry.Text.Length == 0) return false;
            char first = entry.Text[0];
            return first == '"' || char.IsDigit(first) || first == '.' || first == '-';
        }
    }

    public static class Computation
    {
        private static readonly Dictionary<string, Tuple<double, MItem>> Units = CreateUnits();

        private static Dictionary<string, Tuple<double, MItem>> CreateUnits()
        {
            MItem kg = MItem.Base("kg"), m = MItem.Base("m"), s = MItem.Base("s");
            MItem newton = MItem.Combine(MItem.Combine(kg, m, 1), s, -2), joule = MItem.Combine(newton, m, 1);
            Dictionary<string, Tuple<double, MItem>> units = new Dictionary<string, Tuple<double, MItem>>(StringComparer.Ordinal)
            {
                { "g", Tuple.Create(1e-3, kg) }, { "cm", Tuple.Create(1e-2, m) }, { "mm", Tuple.Create(1e-3, m) }, { "km", Tuple.Create(1e3, m) },
                { "min", Tuple.Create(60.0, s) }, { "h", Tuple.Create(3600.0, s) }, { "N", Tuple.Create(1.0, newton) }, { "J", Tuple.Create(1.0, joule) },
                { "W", Tuple.Create(1.0, MItem.Combine(joule, s, -1)) }, { "Pa", Tuple.Create(1.0, MItem.Combine(newton, m, -2)) }
            };
            foreach (string symbol in new[] { "m", "kg", "s", "A", "K", "mol", "cd" }) units.Add(symbol, Tuple.Create(1.0, MItem.Base(symbol)));
            return units;
        }

        public static TNumber NumericCalculation(Entry expression, Store store)
        {
            switch (expression.Type)
            {
                case TermType.Operand: return Operand(expression, store);
                case TermType.Bracket: return NumericCalculation(expression.Items[0], store);
                case TermType.Operator: return Operator(expression, store);
                default: return Call(expression, store);
            }
        }

        private static TNumber Operand(Entry operand, Store store)
        {
            string text = operand.Text;
            if (text.StartsWith("'", StringComparison.Ordinal))
            {
                Tuple<double, MItem> unit;
                if (!Units.TryGetValue(text.Substring(1), out unit)) throw NotDefined("The unit " + text);
                return TNumber.Number(unit.Item1, unit.Item2);
            }
            if (text.StartsWith("\"", StringComparison.Ordinal)) return new TDouble(text);
            if (MathMethods.IsTextOrNumber(operand))
            {
                double value;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) throw new GeneralException(Errors.ArgumentUnknown, "Not a number: " + text);
                return new TDouble(value);
            }
            Definition definition;
            if (!store.Contains(operand, out definition)) throw NotDefined("The variable " + text);
            store.RegionDependencies.Add(text);
            return NumericCalculation(definition.Result, store);
        }

        private static TNumber Operator(Entry expression, Store store)
        {
            Entry[] items = expression.Items;
            if (items.Length == 1 && (expression.Text == "-" || expression.Text == "+"))
            {
                TNumber value = NumericCalculation(items[0], store);
                return expression.Text == "-" ? new TNumber(-1) * value : value;
            }
            if (items.Length == 2)
                switch (expression.Text)
                {
                    case "+": return NumericCalculation(items[0], store) + NumericCalculation(items[1], store);
                    case "-": return NumericCalculation(items[0], store) - NumericCalculation(items[1], store);
                    case "*": return NumericCalculation(items[0], store) * NumericCalculation(items[1], store);
                    case "/": return NumericCalculation(items[0], store) / NumericCalculation(items[1], store);
                    case "^": return NumericCalculation(items[0], store).Power(NumericCalculation(items[1], store));
                }
            throw new GeneralException(Errors.ArgumentUnknown, "The operator " + expression.Text + " has no value here.");
        }

        private static TNumber Call(Entry call, Store store)
        {
            Entry[] items = call.Items;
            switch (call.Text)
            {
                case Functions.Mat: if (items.Length >= 3) return Matrix(items, store); break;
                case "el": if (items.Length == 2) return Element(items, store); break;
                case "sqrt": case "exp": case "ln": case "sin": case "cos": case "abs":
                    if (items.Length == 1) return Elementary(call.Text, NumericCalculation(items[0], store));
                    break;
            }
            Definition definition;
            if (store.Contains(call, out definition) && definition.IsFunction)
            {
                store.RegionDependencies.Add(call.Text);
                using (Store local = new Store(store))
                {
                    for (int i = 0; i < items.Length; i++) local.AddDefinition(definition.Parameters[i], Entry.Create(NumericCalculation(items[i], store).obj.ToTerms()));
                    TNumber value = NumericCalculation(definition.Result, local);
                    store.RegionDependencies.AddRange(local.RegionDependencies);
                    return value;
                }
            }
            IPluginLowLevelEvaluationFast plugin = store.Plugin(call.Text, items.Length);
            Entry result;
            if (plugin != null && plugin.TryEvaluateExpression(call, store, out result)) return NumericCalculation(result, store);
            throw NotDefined("The function " + call.Text + " of " + items.Length + " argument(s)");
        }

        /// <summary>mat(items row by row; rows; cols); an item may itself be a matrix.</summary>
        private static TNumber Matrix(Entry[] items, Store store)
        {
            int rows = Index(items[items.Length - 2], store), columns = Index(items[items.Length - 1], store);
            if ((long)rows * columns != items.Length - 2) throw new GeneralException(Errors.ArgumentUnknown, "mat needs rows × cols items.");
            TNumber[,] values = new TNumber[rows, columns];
            for (int i = 0; i < items.Length - 2; i++) values[i / columns, i % columns] = NumericCalculation(items[i], store);
            return new TMatrix(values);
        }

        private static TNumber Element(Entry[] items, Store store)
        {
            TMatrix vector = NumericCalculation(items[0], store).obj as TMatrix;
            int index = Index(items[1], store);
            if (vector == null || (vector.GetLength(0) != 1 && vector.GetLength(1) != 1) || index > vector.GetLength(0) * vector.GetLength(1))
                throw new GeneralException(Errors.ArgumentUnknown, "el needs a vector and an index inside it.");
            return vector.GetLength(1) == 1 ? vector[index - 1, 0] : vector[0, index - 1];
        }

        private static int Index(Entry expression, Store store)
        {
            TNumber number = NumericCalculation(expression, store);
            double value = TNumber.Scalar(number.obj);
            if (number.obj.HasUnits || value != System.Math.Floor(value) || value < 1 || value > int.MaxValue)
                throw new GeneralException(Errors.ArgumentUnknown, "A positive whole number is expected.");
            return (int)value;
        }

        private static TNumber Elementary(string name, TNumber value)
        {
            double x = TNumber.Scalar(value.obj);
            if (name == "abs") return TNumber.Number(System.Math.Abs(x), value.obj.Units);
            if (name == "sqrt")
            {
                // Unlike SMath Studio, which returns an imaginary result for the square root of a
                // negative number, this stub raises a domain error.
                if (x < 0) throw new GeneralException(Errors.DomainException, "sqrt of a negative number.");
                return value.Power(new TNumber(0.5));
            }
            if (value.obj.HasUnits) throw new GeneralException(Errors.UnitsMismatch, name + " takes a value without a unit.");
            switch (name)
            {
                case "exp": return new TNumber(System.Math.Exp(x));
                case "sin": return new TNumber(System.Math.Sin(x));
                case "cos": return new TNumber(System.Math.Cos(x));
                default:
                    // Unlike SMath Studio, which gives a complex result for the logarithm of a
                    // negative number, this stub raises an error for any value that is not
                    // positive, and for zero.
                    if (x <= 0) throw new GeneralException(Errors.ValueNonPositive, "ln of a number that is not positive.");
                    return new TNumber(System.Math.Log(x));
            }
        }

        private static GeneralException NotDefined(string what) { return new GeneralException(Errors.NotDefined, what + " is not defined."); }
    }
}
