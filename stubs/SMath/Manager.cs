// Stand-in for the math-worksheet host program (not the host itself): the expression tree,
// term descriptions, errors and plug-in interface that the plug-in in src/ calls.
using System;
using System.Collections.Generic;

namespace SMath.Extensibility
{
    public interface IPluginLowLevelEvaluationFast : IDisposable
    {
        void Initialize();
        SMath.Manager.TermInfo[] GetTermsHandled(SMath.Manager.SessionProfile profile);
        bool TryEvaluateExpression(SMath.Manager.Entry call, SMath.Math.Store context, out SMath.Manager.Entry result);
    }
}

namespace SMath.Manager
{
    public sealed class SessionProfile { }

    public enum TermType { Function, Operand, Operator, Bracket }

    public enum FunctionSections { Unknown }

    public sealed class ArgumentInfo
    {
        public ArgumentInfo(string description, bool required) { }
    }

    public sealed class TermInfo
    {
        public TermInfo(string name, TermType type, string description, FunctionSections section, bool visible, ArgumentInfo[] arguments)
        {
            Text = name; Arguments = arguments;
        }
        public string Text { get; }
        public ArgumentInfo[] Arguments { get; }
        public bool IsUndefinedArgumentsSupported { get; set; }
    }

    /// <summary>One token of an expression in postfix order: an operand, or an operator or function taking ArgsCount entries.</summary>
    public sealed class Term
    {
        public Term(string text, TermType type, int argsCount) { Text = text; Type = type; ArgsCount = argsCount; }
        public string Text { get; }
        public TermType Type { get; }
        public int ArgsCount { get; }
    }

    public sealed class Entry
    {
        private static readonly Entry[] None = new Entry[0];

        public Entry(string text) : this(text, TermType.Operand) { }

        public Entry(string text, TermType type, params Entry[] items)
        {
            Text = text; Type = type; Items = items ?? None;
        }

        public string Text { get; }
        public TermType Type { get; }
        public Entry[] Items { get; }
        public int ArgsCount { get { return Items.Length; } }

        /// <summary>Builds the tree from terms in postfix order.</summary>
        public static Entry Create(Term[] terms)
        {
            Stack<Entry> stack = new Stack<Entry>();
            foreach (Term term in terms)
            {
                if (stack.Count < term.ArgsCount) throw new GeneralException(Errors.ArgumentUnknown, "Malformed terms.");
                Entry[] items = new Entry[term.ArgsCount];
                for (int i = items.Length - 1; i >= 0; i--) items[i] = stack.Pop();
                stack.Push(new Entry(term.Text, term.Type, items));
            }
            if (stack.Count != 1) throw new GeneralException(Errors.ArgumentUnknown, "Malformed terms.");
            return stack.Pop();
        }
    }

    public enum Errors
    {
        ArgumentUnknown,
        DivideByZeroException,
        DomainException,
        DomainExceptionPerhaps,
        ValueNonPositive,
        ValueZero,
        NotDefined,
        UnitsMismatch
    }

    public class GeneralException : Exception
    {
        private readonly string text;
        public GeneralException(Errors id) : this(id, null) { }
        public GeneralException(Errors id, string text) { ErrorId = id; this.text = text; }
        public Errors ErrorId { get; }
        public override string Message { get { return text ?? ErrorId.ToString(); } }
        public virtual string GetErrorText(SessionProfile profile) { return Message; }
    }

    public sealed class InterruptCalculationException : Exception
    {
        public InterruptCalculationException() : base("Calculation interrupted.") { }
    }
}
