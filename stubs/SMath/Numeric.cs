// Stand-in for the math-worksheet host program (not the host itself): numbers kept in SI base
// units, text, matrices and the arithmetic on them.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;

namespace SMath.Math.Numeric
{
    /// <summary>A unit: the exponents of kg, m, s, A, K, mol and cd. A value without a unit has null.</summary>
    public sealed class MItem
    {
        private static readonly string[] Symbols = { "kg", "m", "s", "A", "K", "mol", "cd" };
        private readonly double[] exponents;

        private MItem(double[] exponents) { this.exponents = exponents; }

        internal static MItem Base(string symbol)
        {
            double[] exponents = new double[Symbols.Length];
            exponents[System.Array.IndexOf(Symbols, symbol)] = 1;
            return new MItem(exponents);
        }

        /// <summary>first times second to the power; null when every exponent cancels.</summary>
        internal static MItem Combine(MItem first, MItem second, double power)
        {
            double[] result = new double[Symbols.Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = (first == null ? 0 : first.exponents[i]) + power * (second == null ? 0 : second.exponents[i]);
            return result.Any(exponent => exponent != 0) ? new MItem(result) : null;
        }

        internal static bool Same(MItem first, MItem second) { return Combine(first, second, -1) == null; }

        /// <summary>Appends the postfix terms that multiply the value before them by this unit.</summary>
        internal void AddTerms(List<Term> terms)
        {
            for (int i = 0; i < Symbols.Length; i++)
            {
                if (exponents[i] == 0) continue;
                terms.Add(new Term("'" + Symbols[i], TermType.Operand, 0));
                double power = System.Math.Abs(exponents[i]);
                if (power != 1)
                {
                    terms.Add(new Term(power.ToString("R", CultureInfo.InvariantCulture), TermType.Operand, 0));
                    terms.Add(new Term("^", TermType.Operator, 2));
                }
                terms.Add(new Term(exponents[i] > 0 ? "*" : "/", TermType.Operator, 2));
            }
        }

        public override string ToString()
        {
            string numerator = Factors(1, 1), denominator = Factors(-1, -1);
            if (numerator.Length == 0) return Factors(-1, 1);
            if (denominator.Length == 0) return numerator;
            return numerator + "/" + (denominator.Contains("*") ? "(" + denominator + ")" : denominator);
        }

        /// <summary>The factors whose exponent has the sign, each exponent printed times scale.</summary>
        private string Factors(int sign, int scale)
        {
            return string.Join("*", Enumerable.Range(0, Symbols.Length).Where(i => System.Math.Sign(exponents[i]) == sign)
                .Select(i => "'" + Symbols[i] + (exponents[i] * scale == 1 ? "" : "^" + (exponents[i] * scale).ToString(CultureInfo.InvariantCulture))));
        }
    }

    public enum BaseEntryType { Double, Complex, Fraction, Integer, Matrix }

    public abstract class BaseEntry
    {
        public abstract BaseEntryType Type { get; }
        public MItem Units { get; set; }
        public bool HasUnits { get { return Units != null; } }
        public abstract bool IzZero { get; }
        public abstract double ToDouble();
        /// <summary>The value as postfix terms that Entry.Create turns back into an expression.</summary>
        public abstract Term[] ToTerms();

        internal static GeneralException NumberExpected() { return new GeneralException(Errors.ArgumentUnknown, "A number is expected."); }
    }

    /// <summary>A real number in SI base units, or a text (isText) kept with its quotes.</summary>
    public sealed class TDouble : BaseEntry
    {
        private readonly double value;
        public readonly bool isText;

        public TDouble(double value) { this.value = value; }
        public TDouble(string text) { Text = text; isText = true; }

        public string Text { get; }
        public override BaseEntryType Type { get { return BaseEntryType.Double; } }
        public override bool IzZero { get { return !isText && value == 0; } }

        public override double ToDouble()
        {
            if (isText) throw NumberExpected();
            return value;
        }

        public override Term[] ToTerms()
        {
            if (isText) return new[] { new Term(Text, TermType.Operand, 0) };
            List<Term> terms = new List<Term> { new Term(value.ToString("R", CultureInfo.InvariantCulture), TermType.Operand, 0) };
            if (Units != null) Units.AddTerms(terms);
            return terms.ToArray();
        }
    }

    public sealed class TComplex : BaseEntry
    {
        public TComplex(TDouble re, TDouble im) { Re = re; Im = im; }
        public TDouble Re { get; }
        public TDouble Im { get; }
        public override BaseEntryType Type { get { return BaseEntryType.Complex; } }
        public override bool IzZero { get { return Re.IzZero && Im.IzZero; } }
        public override double ToDouble() { return Re.ToDouble(); }
        /// <summary>
        /// Unlike SMath, which works with complex values, this stub throws whenever a complex value
        /// would be turned back into terms, so a plug-in can never pass one on through
        /// Entry.Create.
        /// </summary>
        public override Term[] ToTerms() { throw new GeneralException(Errors.ArgumentUnknown, "Complex values are not supported."); }
    }

    public sealed class TMatrix : BaseEntry
    {
        private readonly TNumber[,] items;

        public TMatrix(TNumber[,] items) { this.items = items; }

        public TNumber this[int row, int column] { get { return items[row, column]; } }
        public int GetLength(int dimension) { return items.GetLength(dimension); }
        public override BaseEntryType Type { get { return BaseEntryType.Matrix; } }
        public override bool IzZero { get { return false; } }
        public override double ToDouble() { throw NumberExpected(); }

        /// <summary>mat(items row by row; rows; cols).</summary>
        public override Term[] ToTerms()
        {
            List<Term> terms = new List<Term>();
            foreach (TNumber item in items) terms.AddRange(item.obj.ToTerms());
            terms.Add(new Term(GetLength(0).ToString(CultureInfo.InvariantCulture), TermType.Operand, 0));
            terms.Add(new Term(GetLength(1).ToString(CultureInfo.InvariantCulture), TermType.Operand, 0));
            terms.Add(new Term(Symbolic.Functions.Mat, TermType.Function, items.Length + 2));
            return terms.ToArray();
        }
    }

    public sealed class TNumber
    {
        public BaseEntry obj;

        public TNumber(BaseEntry value) { obj = value; }
        public TNumber(double value) { obj = new TDouble(value); }

        public static implicit operator TNumber(BaseEntry value) { return new TNumber(value); }
        public static TNumber operator +(TNumber first, TNumber second) { return Apply(first, second, '+'); }
        public static TNumber operator -(TNumber first, TNumber second) { return Apply(first, second, '-'); }
        public static TNumber operator *(TNumber first, TNumber second) { return Apply(first, second, '*'); }
        public static TNumber operator /(TNumber first, TNumber second) { return Apply(first, second, '/'); }

        public TNumber Power(TNumber exponent)
        {
            double x = Scalar(obj), power = Scalar(exponent.obj);
            if (exponent.obj.HasUnits) throw new GeneralException(Errors.UnitsMismatch, "An exponent must have no unit.");
            if (x == 0 && power < 0) throw new GeneralException(Errors.DivideByZeroException, "Division by zero.");
            return Number(System.Math.Pow(x, power), MItem.Combine(null, obj.Units, power));
        }

        /// <summary>An exactly zero result carries no unit.</summary>
        internal static TNumber Number(double value, MItem unit)
        {
            TDouble result = new TDouble(value);
            if (value != 0) result.Units = unit;
            return result;
        }

        internal static double Scalar(BaseEntry value)
        {
            if (!(value is TDouble)) throw BaseEntry.NumberExpected();
            return value.ToDouble();
        }

        private static TNumber Apply(TNumber first, TNumber second, char operation)
        {
            TMatrix a = first.obj as TMatrix, b = second.obj as TMatrix;
            if (a != null || b != null)
            {
                bool additive = operation == '+' || operation == '-';
                bool defined = additive ? a != null && b != null && a.GetLength(0) == b.GetLength(0) && a.GetLength(1) == b.GetLength(1) : b == null || (a == null && operation == '*');
                if (!defined) throw new GeneralException(Errors.ArgumentUnknown, "The operation " + operation + " is not defined for these operands.");
                TMatrix shape = a ?? b;
                TNumber[,] items = new TNumber[shape.GetLength(0), shape.GetLength(1)];
                for (int i = 0; i < items.GetLength(0); i++)
                    for (int j = 0; j < items.GetLength(1); j++)
                        items[i, j] = Apply(a == null ? first : a[i, j], b == null ? second : b[i, j], operation);
                return new TMatrix(items);
            }
            double x = Scalar(first.obj), y = Scalar(second.obj);
            MItem left = first.obj.Units, right = second.obj.Units;
            switch (operation)
            {
                case '*': return Number(x * y, MItem.Combine(left, right, 1));
                case '/':
                    if (y == 0) throw new GeneralException(Errors.DivideByZeroException, "Division by zero.");
                    return Number(x / y, MItem.Combine(left, right, -1));
                default:
                    MItem unit = left;
                    if (!MItem.Same(left, right))
                    {
                        if (x == 0 && left == null) unit = right;
                        else if (y != 0 || right != null) throw new GeneralException(Errors.UnitsMismatch, "The units on the two sides of " + operation + " do not match.");
                    }
                    return Number(operation == '+' ? x + y : x - y, unit);
            }
        }
    }
}
