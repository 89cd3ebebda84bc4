/*
 * Provides numeric solver functions for the SMath worksheet: constrained extrema, equation systems
 * and least squares, bracketed roots, curve fitting, and ODE and PDE integration, all keeping
 * physical units. GetTermsHandled registers every name with each accepted argument count, and
 * TryEvaluateExpression dispatches a call by name and arity to a private solver. Solvers turn
 * worksheet values into Quantity pairs, divide unknowns by per-component scales before the
 * Optimizer, Algebraic or Differential cores run, and restore scales and units on the result. ODE
 * and PDE results are tagged one-row records that ReadRecord checks before the At and Data
 * functions use them.
 */
using SMath.Extensibility;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SMathOptimization
{
    /// <summary>
    /// A false return from TryEvaluateExpression means the call was not taken by this plugin; a
    /// true return means result holds the computed value.
    /// </summary>
    public sealed class OptimizationPlugin : IPluginLowLevelEvaluationFast
    {
        /// <summary>
        /// MaxVariables caps unknowns, Genfit coefficients and PDE components; MaxResiduals caps
        /// scalar residuals, inequalities and Genfit observations.
        /// </summary>
        private const int MaxVariables = 16, MaxResiduals = 4096;
        /// <summary>
        /// Used for CTOL and TOL when the worksheet defines no such variable and no tolerance
        /// argument is passed.
        /// </summary>
        private const double DefaultTolerance = 1e-8;
        /// <summary>
        /// Markers written into the first cell of each record by Record; ReadRecord accepts a
        /// matrix only when its marker matches, so an ODE result is rejected by the PDE readers and
        /// the reverse.
        /// </summary>
        private const string OdeTag = "SMathOptimization/Ode/1", PdeTag = "SMathOptimization/Pde/1";

        public void Initialize() { }
        public void Dispose() { }

        /// <summary>
        /// One TermInfo per name and argument count, so each supported call shape gets its own
        /// argument hints; these counts must stay in step with the arity checks in
        /// TryEvaluateExpression and TryDifferential.
        /// </summary>
        public TermInfo[] GetTermsHandled(SessionProfile profile)
        {
            List<TermInfo> terms = new List<TermInfo>();
            // Lowercase minerr is listed alongside Minerr so both spellings are registered.
            foreach (string name in new[] { "Minimize", "Maximize", "Find", "Minerr", "minerr", "MinerrInfo" })
            {
                // Only the optimizers accept a trailing constraint block, which is why they get
                // one more argument slot.
                bool optimize = name == "Minimize" || name == "Maximize";
                // Minimize and Maximize run to 18 arguments (objective, 16 variables,
                // constraints); the equation solvers run to 17 (system plus 16 variables).
                int end = optimize ? 18 : 17;
                for (int total = 2; total <= end; total++)
                {
                    // Example: total 5 gives 4 variable hints; total 18 would give 17, but the cap
                    // keeps it at 16 and the spare slot becomes the constraints hint.
                    int variables = Math.Min(total - 1, MaxVariables);
                    List<string> args = Enumerable.Range(1, variables).Select(i => "Переменная " + i).ToList();
                    // For totals 3 to 17 the last argument may be either another variable or the
                    // constraint block, because Optimize decides by inspecting it, so its hint
                    // names both.
                    if (optimize && total == 18) args.Add("Ограничения");
                    else if (optimize && total > 2) args[args.Count - 1] += " или ограничения";
                    // Inserted after the variable hints are built so their numbering still starts
                    // at 1.
                    args.Insert(0, optimize ? "Целевая функция или выражение" : "Уравнения и ограничения");
                    string description = optimize
                        ? "Локальный экстремум с физическими единицами и ограничениями."
                        : name == "Find" ? "Вещественное решение уравнений с проверкой невязки." : "Приближённое решение методом наименьших квадратов.";
                    // MinerrInfo shares the least-squares arity but returns a diagnostic matrix,
                    // so its description is replaced.
                    if (name == "MinerrInfo") description = "Решение, нормированные невязки и состояние сходимости.";
                    terms.Add(Term(name, description, args.ToArray()));
                }
            }
            // Registered only for its hints; a standalone call raises an error in
            // TryEvaluateExpression, and PointModel reads it directly from the solver's arguments.
            terms.Add(Term("OptGuess", "Явное начальное приближение внутри Minimize, Maximize, Find или Minerr.", "Переменная", "Приближение с единицами"));
            terms.Add(Term("SIUnitsOf", "Единица величины в базовых размерностях СИ.", "Величина"));
            terms.Add(Term("RootBracket", "Вещественный корень на отрезке при смене знака.", "Имя f(x)", "Левая граница", "Правая граница"));
            // X, Y, model name and 1 to 16 initial coefficients give 4 to 19 arguments, the same
            // range TryEvaluateExpression accepts for Genfit.
            foreach (string name in new[] { "Genfit", "genfit" })
                for (int p = 1; p <= MaxVariables; p++)
                    terms.Add(Term(name, "Нелинейная аппроксимация данных. Возвращает коэффициенты.", new[] { "Столбец X", "Столбец Y", "Имя модели" }.Concat(Enumerable.Range(1, p).Select(i => "Приближение " + i)).ToArray()));
            AddDifferentialTerms(terms);
            return terms.ToArray();
        }

        /// <summary>
        /// Every term is built here, so type, section and flags are identical across all
        /// registrations; only name, description and hints vary.
        /// </summary>
        private static TermInfo Term(string name, string description, params string[] arguments)
        {
            return new TermInfo(name, TermType.Function, description, FunctionSections.Unknown, true, arguments.Select(a => new ArgumentInfo(a, true)).ToArray()) { IsUndefinedArgumentsSupported = true };
        }

        private static void AddDifferentialTerms(List<TermInfo> terms)
        {
            // Odesolve takes 4 to 6 arguments, and Take(count) registers each prefix, so the
            // interval count and tolerance are optional trailing arguments.
            string[] ode = { "Имя f(t,y)", "t₀", "y₀", "t₁", "Интервалы", "Допуск" };
            foreach (string name in new[] { "Odesolve", "odesolve" })
                for (int count = 4; count <= 6; count++)
                    terms.Add(Term(name, "Решает вещественную систему y′=f(t,y).", ode.Take(count).ToArray()));
            // The boundary-value form puts B(ya,yb) second, shifting every later argument by one;
            // SolveOde uses the same shift.
            string[] bvp = { "Имя f(t,y)", "Имя B(ya,yb)", "t₀", "Приближение y₀", "t₁", "Интервалы", "Допуск" };
            for (int count = 5; count <= 7; count++)
                terms.Add(Term("OdesolveBvp", "Решает двухточечную краевую задачу методом пристрелки.", bvp.Take(count).ToArray()));
            terms.Add(Term("OdesolveAt", "Интерполирует решение ОДУ по времени.", "Решение", "t"));
            terms.Add(Term("OdesolveData", "Таблица оцифровки ОДУ. Первый столбец — t.", "Решение"));
            // The first ten entries are mandatory; boundary types and tolerance are optional.
            string[] pde = { "Имя F(t,x,u,ux,uxx)", "Имя I(x)", "Имя L(t)", "Имя R(t)", "x₀", "x₁", "t₀", "t₁", "Интервалы x", "Интервалы t", "Тип слева", "Тип справа", "Допуск" };
            foreach (string name in new[] { "Pdesolve", "pdesolve", "Numol", "numol" })
            {
                string description = name == "Pdesolve" || name == "pdesolve" ? "Решает систему uₜ=F методом прямых по одной пространственной координате." : "Решает УЧП методом прямых и возвращает таблицу t, x, u.";
                // Count 11 is the ten mandatory arguments plus the tolerance, not a lone left
                // type, because boundary types come only as a pair; 12 adds both types and 13 adds
                // both types and the tolerance. SolvePde reads the same layout.
                for (int count = 10; count <= 13; count++)
                    terms.Add(Term(name, description, count == 11 ? pde.Take(10).Concat(new[] { pde[12] }).ToArray() : pde.Take(count).ToArray()));
            }
            terms.Add(Term("PdesolveAt", "Интерполирует решение УЧП по координате и времени.", "Решение", "x", "t"));
            terms.Add(Term("PdesolveData", "Таблица t, x, u₁, u₂, …", "Решение"));
        }

        /// <summary>
        /// Returns false for unknown names and unsupported argument counts without raising
        /// anything; once a solver starts, its failures surface as SolverException.
        /// </summary>
        public bool TryEvaluateExpression(Entry call, Store context, out Entry result)
        {
            result = null;
            // Operands, operators and brackets are never handled here.
            if (call.Type != TermType.Function) return false;
            // User interrupts pass through unchanged and cancellation becomes an interrupt;
            // argument, invalid-operation and arithmetic exceptions, including
            // InvalidTrialException, are rewrapped as SolverException prefixed with the function
            // name. Other exception types are not caught.
            try
            {
                TNumber value;
                switch (call.Text)
                {
                    // Arity is checked before dispatch, so a wrong count returns false instead of
                    // an error.
                    case "Minimize": case "Maximize": if (call.ArgsCount < 2 || call.ArgsCount > 18) return false; value = Optimize(call, context); break;
                    case "Find": case "Minerr": case "minerr": case "MinerrInfo": if (call.ArgsCount < 2 || call.ArgsCount > 17) return false; value = SolveEquations(call, context); break;
                    // The correct arity still ends in an error, because OptGuess only has meaning
                    // as an argument that PointModel consumes.
                    case "OptGuess": if (call.ArgsCount != 2) return false; throw new ArgumentException("OptGuess используется как аргумент Minimize, Maximize, Find или Minerr.");
                    case "SIUnitsOf": if (call.ArgsCount != 1) return false; value = SIUnitsOf(call.Items[0], context); break;
                    case "RootBracket": if (call.ArgsCount != 3) return false; value = RootBracket(call.Items, context); break;
                    case "Genfit": case "genfit": if (call.ArgsCount < 4 || call.ArgsCount > 3 + MaxVariables) return false; value = Genfit(call.Items, context); break;
                    // All remaining names go to the differential solvers, which report false for
                    // names and counts they do not handle.
                    default: if (!TryDifferential(call, context, out value)) return false; break;
                }
                // The numeric value is turned back into expression terms because the host expects
                // an Entry.
                result = ToEntry(value);
                return true;
            }
            catch (InterruptCalculationException) { throw; }
            catch (OperationCanceledException) { throw new InterruptCalculationException(); }
            catch (ArgumentException ex) { throw new SolverException(call.Text, ex.Message); }
            catch (InvalidOperationException ex) { throw new SolverException(call.Text, ex.Message); }
            catch (ArithmeticException ex) { throw new SolverException(call.Text, ex.Message); }
        }

        /// <summary>
        /// Example: Minimize(f, x, y, sys(...)) has four arguments; the last is a container, so it
        /// becomes the constraint list, count drops to 3 and x and y are the variables. If the last
        /// argument is neither a relation nor a block, every argument after the objective is a
        /// variable.
        /// </summary>
        private static TNumber Optimize(Entry call, Store context)
        {
            Entry[] all = call.Items; Entry[] raw = Array.Empty<Entry>(); int count = all.Length;
            Entry last = Unwrap(all[count - 1]);
            // A single comparison such as x≤3 also counts as a block, because SplitBlock returns a
            // non-container as one item; up to 32 constraints are accepted.
            if (RelationKind(last).HasValue || IsContainer(last)) { raw = SplitBlock(last, 32); count -= 1; }
            // count still includes the objective, so 2 to 17 means 1 to 16 variables.
            if (count < 2 || count > 17) throw new ArgumentException("Укажите целевое выражение, от 1 до 16 переменных и при необходимости ограничения.");
            PointModel model = new PointModel(context, all.Skip(1).Take(count - 1));
            // A bare undefined name f becomes the call f(x, y) over the variables in order when
            // such a function exists; anything else is used as written.
            Entry objective = ResolveFunction(all[0], model.Variables, context);
            // The objective is read as a scalar and never as a comparison, so its single residual
            // is its value.
            ResidualRow target = new ResidualRow(objective, model, true, readComparison: false);
            // Constraints are scalar rows with a scale of 1; each yields left minus right together
            // with its comparison kind, and any item that is not a comparison is rejected here.
            Constraint[] constraints = raw.Select(item => { ResidualRow row = new ResidualRow(item, model, true, readComparison: true, relative: false); if (row.Kind == null) throw new ArgumentException("Ограничение должно быть сравнением."); return new Constraint(point => row.Evaluate(point)[0], row.Kind.Value); }).ToArray();
            // Maximization minimizes the negated objective; only the point is returned, so no sign
            // correction is needed afterward.
            double sign = call.Text == "Maximize" ? -1 : 1;
            // The optimizer works in scaled coordinates: model.Initial holds each guess divided by
            // its scale, and model.Result multiplies back and reattaches the units.
            double[] solution = Optimizer.Solve(point => sign * target.Evaluate(point)[0], model.Initial, constraints);
            return model.Result(solution);
        }

        /// <summary>
        /// Find, Minerr, minerr and MinerrInfo share this path; Find also demands at least one
        /// scalar equation per unknown and a final normalized residual within CTOL, while the other
        /// forms accept the solver's best point.
        /// </summary>
        private static TNumber SolveEquations(Entry call, Store context)
        {
            // exact also selects relative residual scaling in every ResidualRow.
            bool exact = call.Text == "Find";
            PointModel model = new PointModel(context, call.Items.Skip(1));
            List<ResidualRow> equations = new List<ResidualRow>();
            List<ResidualRow> inequalities = new List<ResidualRow>();
            // The first argument may be sys, a row or column mat, or a single expression; each
            // item becomes one row, which expands to several scalar residuals when its sides are
            // vectors.
            foreach (Entry item in SplitBlock(call.Items[0], MaxResiduals))
            {
                // For Find each residual is divided by the larger magnitude of its two sides at
                // the initial guess, which makes the CTOL test on ResidualInfinityNorm relative.
                ResidualRow row = new ResidualRow(ResolveFunction(item, model.Variables, context), model, false, readComparison: true, relative: exact);
                // Equalities and plain expressions count as equations, a plain expression being
                // driven to zero; the four inequality kinds go to the constraint list.
                if (row.Kind.HasValue && row.Kind.Value != ConstraintKind.Equal) inequalities.Add(row);
                else equations.Add(row);
            }
            // Scalar residuals are counted, so a two-component vector equation covers two
            // unknowns.
            int count = equations.Sum(row => row.Count);
            if (exact && count < model.Variables.Length) throw new ArgumentException("Для Find нужно как минимум по одному уравнению на неизвестную.");
            // Both limits are enforced after splitting, so one vector row can exceed the limit on
            // its own.
            if (count == 0 || count > MaxResiduals || inequalities.Sum(row => row.Count) > MaxResiduals) throw new ArgumentException("Укажите от 1 до 4096 скалярных невязок и до 4096 неравенств.");
            double tolerance = Setting(context, "CTOL", DefaultTolerance);
            // Equation rows are concatenated in order; MinerrInfo reports this same vector at the
            // solution.
            Func<double[], double[]> objective = point => equations.SelectMany(row => row.Evaluate(point)).ToArray();
            Func<double[], double[]> inequality = null;
            // Left null when there are no inequalities.
            if (inequalities.Count > 0) inequality = point => inequalities.SelectMany(row => row.Violations(point, tolerance)).ToArray();
            // 250 is the iteration limit passed to the solver.
            AlgebraicResult solution = Algebraic.Solve(objective, model.Initial, tolerance, 250, inequality);
            // Applies to every name here, so a least-squares answer that breaks an inequality
            // beyond the tolerance is still an error.
            if (solution.ConstraintViolation > tolerance) throw new InvalidOperationException("Не найдены значения, удовлетворяющие неравенствам.");
            if (exact && solution.ResidualInfinityNorm > tolerance) throw new InvalidOperationException("Уравнения не выполнены с допуском CTOL. Максимальная нормированная невязка " + solution.ResidualInfinityNorm.ToString("G5", CultureInfo.InvariantCulture) + ".");
            if (call.Text != "MinerrInfo") return model.Result(solution.Point);
            // scalarWhenSingle is false so the residual block stays a column even with one
            // residual, keeping the MinerrInfo layout fixed.
            TNumber norms = Vector(objective(solution.Point).Select(x => new TNumber(x)).ToArray(), false);
            // Six rows in this order: solution, residual vector, infinity norm, constraint
            // violation, convergence flag 1 or 0, iteration count.
            return new TMatrix(new TNumber[,] { { model.Result(solution.Point) }, { norms }, { new TNumber(solution.ResidualInfinityNorm) }, { new TNumber(solution.ConstraintViolation) }, { new TNumber(solution.Converged ? 1 : 0) }, { new TNumber(solution.Iterations) } });
        }

        /// <summary>
        /// Returns 1 carrying the unit of the evaluated value; for a plain zero the unit comes from
        /// UnitOfZero, and if none is found the result is a plain 1.
        /// </summary>
        private static TNumber SIUnitsOf(Entry expression, Store context) { return WorksheetScalar(context, expression, "величина").One(); }

        /// <summary>
        /// Bisection on a sign change. Example: f(x)=x−2 on [0,3]: f(0)=−2 and f(3)=1 differ in
        /// sign; the midpoint 1.5 gives −0.5, matching f(a), so a moves to 1.5; the next midpoint
        /// 2.25 gives 0.25, so b moves there, and the interval keeps halving around 2.
        /// </summary>
        private static TNumber RootBracket(Entry[] args, Store context)
        {
            // The function must be defined with one argument and is passed by bare name; it is
            // called with axis quantities, so x carries the bracket unit.
            string function = FunctionName(args[0], context, 1);
            Quantity left = WorksheetScalar(context, args[1], "левая граница"), right = WorksheetScalar(context, args[2], "правая граница");
            Axis axis = Axis.Create(left, right, "границы поиска");
            double a = axis.Start, b = axis.End;
            if (a == b) throw new ArgumentException("Границы поиска должны различаться.");
            // The unit is fixed once from the endpoint values, and every later value is converted
            // into it before signs are compared.
            Quantity fa = ReadScalar(Call(context, function, axis.Quantity(a)), "f(x)"), fb = ReadScalar(Call(context, function, axis.Quantity(b)), "f(x)");
            MItem unit = CommonUnit(fa, fb, "f(x)");
            double fxa = fa.In(unit, "", true), fxb = fb.In(unit, "f(x)", true);
            // An endpoint that is an exact root is returned without iterating.
            if (fxa == 0) return axis.Quantity(a);
            if (fxb == 0) return axis.Quantity(b);
            // A zero value was already handled, so equal signs mean there is no sign change to
            // bisect.
            if (Math.Sign(fxa) == Math.Sign(fxb)) throw new ArgumentException("На концах отрезка f(x) должна иметь разные знаки.");
            double best = Math.Min(Math.Abs(fxa), Math.Abs(fxb));
            for (int i = 0; i < 100; i++)
            {
                // Halving each end separately avoids the overflow that a+b can reach near the
                // largest double.
                double middle = a / 2 + b / 2;
                // The midpoint equals an endpoint only when a and b are adjacent doubles, so no
                // further halving is possible; otherwise at most 100 halvings run.
                if (middle == a || middle == b) break;
                double value = ReadScalar(Call(context, function, axis.Quantity(middle)), "f(x)").In(unit, "", true);
                if (value == 0) return axis.Quantity(middle);
                best = Math.Min(best, Math.Abs(value));
                // Keeps f(a) and f(b) of opposite signs, so the root stays inside [a,b].
                if (Math.Sign(value) == Math.Sign(fxa)) { a = middle; fxa = value; } else { b = middle; fxb = value; }
            }
            // The final endpoint with the smaller |f| is returned.
            double result = Math.Abs(fxa) <= Math.Abs(fxb) ? a : b;
            // In the example above the endpoint magnitudes are 2 and 1, so the scale is 2 and the
            // smallest |f| seen must reach 2e-7 or the call fails with a continuity message.
            double scale = Math.Max(Math.Abs(fa.Value), Math.Abs(fb.Value));
            if (best > scale * 1e-7) throw new InvalidOperationException("Функция не приблизилась к нулю. Проверьте непрерывность на отрезке.");
            return axis.Quantity(result);
        }

        /// <summary>
        /// Fits y ≈ f(x, c₁…cₚ) by least squares through Algebraic.Solve; coefficients are scaled
        /// by their initial magnitudes and residuals by the largest |y|.
        /// </summary>
        private static TNumber Genfit(Entry[] args, Store context)
        {
            Quantity[] xs = WorksheetVector(context, args[0], "X"), ys = WorksheetVector(context, args[1], "Y");
            int parameters = args.Length - 3;
            // At least as many observations as coefficients and at most 4096.
            if (xs.Length != ys.Length || xs.Length < parameters || xs.Length > MaxResiduals) throw new ArgumentException("X и Y должны содержать одинаковое число наблюдений (от числа коэффициентов до 4096).");
            // The model must be defined with x plus one argument per coefficient.
            string name = FunctionName(args[2], context, parameters + 1);
            Quantity[] coefficients = args.Skip(3).Select(arg => WorksheetScalar(context, arg, "приближение коэффициента")).ToArray();
            // Example: a guess of 250 N gets scale 250 and starts at 1; a unitless 0.5 gets scale
            // 1 and starts at 0.5.
            double[] coordinates = coefficients.Select(Coordinate).ToArray();
            // Each unit is taken from the first entry that is not a plain zero; if all entries are
            // plain zeros, the default Quantity supplies a null unit.
            MItem yunit = ys.FirstOrDefault(q => !q.IsPlainZero).Unit, xunit = xs.FirstOrDefault(q => !q.IsPlainZero).Unit;
            double[] target = ys.Select(q => q.In(yunit, "", true)).ToArray();
            // The largest |y|, or 1 when every y is zero, which keeps residuals dimensionless and
            // near order one.
            double responseScale = NonzeroScale(target.Max(x => Math.Abs(x)));
            // X values are converted to one unit before the loop, so every model call receives the
            // same unit.
            TNumber[] xvalues = xs.Select(q => new Quantity(q.In(xunit, "", true), xunit).Number()).ToArray();
            double[] initial = coefficients.Select((q, i) => q.Value / coordinates[i]).ToArray();
            AlgebraicResult solution = Algebraic.Solve(point =>
            {
                // Slot 0 is reserved for x and is overwritten per observation; coefficient slots
                // are rebuilt once per trial point.
                TNumber[] call = new TNumber[parameters + 1];
                for (int i = 0; i < parameters; i++) call[i + 1] = new Quantity(point[i] * coordinates[i], coefficients[i].Unit).Number();
                double[] residuals = new double[xs.Length];
                for (int i = 0; i < xs.Length; i++)
                {
                    call[0] = xvalues[i];
                    // A domain error, complex value or non-finite value at any observation makes
                    // the callback return null for the whole trial instead of throwing.
                    try { double value = ReadScalar(Call(context, name, call), "значение модели").In(yunit, "", true); residuals[i] = value / responseScale - target[i] / responseScale; }
                    catch (GeneralException ex) when (IsDomainError(ex)) { return null; }
                    catch (InvalidTrialException) { return null; }
                }
                return residuals;
            }, initial, Setting(context, "CTOL", DefaultTolerance), 250, null);
            // Unlike Minerr, Genfit treats a non-converged solve as an error.
            if (!solution.Converged) throw new InvalidOperationException("Подгонка не сошлась. Проверьте модель и начальные приближения.");
            // Vector unwraps one-element arrays, so a single coefficient comes back as a scalar.
            return Vector(solution.Point.Select((x, i) => new Quantity(x * coordinates[i], coefficients[i].Unit).Number()).ToArray());
        }

        /// <summary>
        /// Reads a worksheet variable such as CTOL or TOL when it is defined; it must be
        /// dimensionless and within 1e-14 to 0.1, and a value out of range raises an error instead
        /// of being clamped.
        /// </summary>
        private static double Setting(Store context, string name, double fallback)
        {
            Entry entry = new Entry(name); Definition definition;
            if (!context.Contains(entry, out definition)) return fallback;
            double x = ReadScalar(Evaluate(context, entry), name).In(null, name, false);
            if (x < 1e-14 || x > 0.1) throw new ArgumentException(name + " должен быть в диапазоне 1e-14…0,1.");
            return x;
        }

        /// <summary>
        /// Only an undefined bare name is rewritten. Example: with unknowns x and y and a defined
        /// f(x,y), the argument f becomes f(x,y); a worksheet variable named f stays as written.
        /// </summary>
        private static Entry ResolveFunction(Entry expression, Entry[] variables, Store context)
        {
            Entry raw = Unwrap(expression);
            Definition definition;
            if (raw.Type != TermType.Operand || context.Contains(raw, out definition)) return expression;
            Entry withVariables = new Entry(raw.Text, TermType.Function, variables);
            return context.Contains(withVariables, out definition) && definition.IsFunction ? withVariables : expression;
        }

        /// <summary>
        /// A non-container is returned as a single item. For mat the last two items are the row and
        /// column counts. Example: mat(a,b,c,3,1) has five items, 3 rows and 1 column, so count
        /// becomes 3 and a, b, c are returned.
        /// </summary>
        private static Entry[] SplitBlock(Entry raw, int limit)
        {
            Entry entry = Unwrap(raw); if (!IsContainer(entry)) return new[] { entry };
            Entry[] items = entry.Items; int count = items.Length;
            if (IsFunction(entry, Functions.Mat, "mat"))
            {
                int rows, columns;
                // One dimension must be 1 and the other must equal the number of element items, so
                // full matrices and inconsistent counts are rejected.
                if (count < 3 || !int.TryParse(items[count - 2].Text, NumberStyles.None, CultureInfo.InvariantCulture, out rows) || !int.TryParse(items[count - 1].Text, NumberStyles.None, CultureInfo.InvariantCulture, out columns) || rows < 1 || columns < 1 || ((rows != 1 && columns != 1) || Math.Max(rows, columns) != count - 2)) throw new ArgumentException("Введите уравнения в sys или вектором-строкой либо вектором-столбцом.");
                count -= 2;
            }
            // For sys the item count is checked directly against the limit.
            if (count < 1 || count > limit) throw new ArgumentException("Число выражений в блоке должно быть от 1 до " + limit + ".");
            return items.Take(count).ToArray();
        }

        private static bool IsContainer(Entry entry) { return IsFunction(entry, Functions.Mat, "mat") || IsFunction(entry, Functions.Sys, "sys"); }
        private static bool IsFunction(Entry entry, string internalName, string name) { return entry.Type == TermType.Function && (entry.Text == internalName || entry.Text == name); }
        /// <summary>
        /// Any depth of single-argument brackets is stripped, so ((x)) and x are treated alike.
        /// </summary>
        private static Entry Unwrap(Entry expression) { while (expression.Type == TermType.Bracket && expression.ArgsCount == 1) expression = expression.Items[0]; return expression; }

        /// <summary>
        /// Only binary operators qualify, and both ≡ and = mean equality; null means not a
        /// relation, which callers read as a plain expression.
        /// </summary>
        private static ConstraintKind? RelationKind(Entry expression)
        {
            if (expression.Type != TermType.Operator || expression.ArgsCount != 2) return null;
            switch (expression.Text)
            {
                case "≡": case "=": return ConstraintKind.Equal;
                case "<": return ConstraintKind.Less;
                case ">": return ConstraintKind.Greater;
                case "≤": return ConstraintKind.LessOrEqual;
                case "≥": return ConstraintKind.GreaterOrEqual;
                default: return null;
            }
        }

        /// <summary>
        /// The arity ranges here must match AddDifferentialTerms; a false return leaves value null.
        /// </summary>
        private static bool TryDifferential(Entry call, Store context, out TNumber value)
        {
            value = null;
            Entry[] args = call.Items;
            switch (call.Text)
            {
                case "Odesolve": case "odesolve": if (args.Length < 4 || args.Length > 6) return false; value = SolveOde(args, context, false); return true;
                case "OdesolveBvp": if (args.Length < 5 || args.Length > 7) return false; value = SolveOde(args, context, true); return true;
                case "OdesolveAt": if (args.Length != 2) return false; value = OdeAt(ReadRecord(args[0], context, OdeTag), Evaluate(context, args[1])); return true;
                // The stored sample table: a t column followed by one column per component.
                case "OdesolveData": if (args.Length != 1) return false; value = ReadRecord(args[0], context, OdeTag)[0, 1]; return true;
                case "Pdesolve": case "pdesolve": case "Numol": case "numol": if (args.Length < 10 || args.Length > 13) return false; value = SolvePde(args, context, call.Text == "Numol" || call.Text == "numol"); return true;
                case "PdesolveAt": if (args.Length != 3) return false; value = PdeAt(ReadRecord(args[0], context, PdeTag), Evaluate(context, args[1]), Evaluate(context, args[2])); return true;
                case "PdesolveData":
                    {
                        if (args.Length != 1) return false;
                        TMatrix record = ReadRecord(args[0], context, PdeTag);
                        // Flattens the grid into rows of t, x and components, the same table Numol
                        // returns directly.
                        value = PdeTable((TMatrix)record[0, 1].obj, (TMatrix)record[0, 2].obj);
                        return true;
                    }
                default: return false;
            }
        }

        /// <summary>
        /// Each state component is divided by the magnitude of its initial value, so the integrator
        /// works on dimensionless values near 1; results and dense coefficients are multiplied back
        /// by the same scales.
        /// </summary>
        private static TNumber SolveOde(Entry[] args, Store context, bool bvp)
        {
            string name = FunctionName(args[0], context, 2);
            // For the boundary-value form B sits at index 1, moving t₀, y₀, t₁, intervals and
            // tolerance one place right.
            int offset = bvp ? 1 : 0;
            Axis time = ReadAxis(args[1 + offset], args[3 + offset], context, "границы независимой переменной");
            Quantity[] start = WorksheetVector(context, args[2 + offset], "Начальные значения");
            if (start.Length > 32) throw new ArgumentException("Поддерживается до 32 компонент ОДУ.");
            MItem[] state = start.Select(q => q.Unit).ToArray();
            double[] scales = start.Select(Coordinate).ToArray();
            // Derivative units are the state unit divided by the time unit; for example, m and s
            // give m/s, the unit that f(t,y) must return per component.
            MItem[] derivatives = state.Select(unit => DerivativeUnit(unit, time.Unit, 1)).ToArray();
            // Defaults to 100 intervals; an explicit count must be an integer from 1 to 5000.
            int intervals = args.Length >= 5 + offset ? ReadInt(args[4 + offset], context, "число интервалов", 1, 5000) : 100;
            // A tolerance argument exists only when every optional argument is given; otherwise
            // the TOL setting or the default is used.
            double tolerance = args.Length == 6 + offset ? ReadTolerance(args[5 + offset], context) : Setting(context, "TOL", DefaultTolerance);
            double[] normalized = start.Select((q, i) => q.Value / scales[i]).ToArray();
            // Rebuilds dimensional t and y for each worksheet call and converts the result into
            // derivative units divided by the state scales; evaluation failures become NaN
            // components through NumericalComponents.
            Func<double, double[], double[]> rhs = (t, y) => NumericalComponents(() => Call(context, name, time.Quantity(t), Components(y, state, scales)), derivatives, scales, "f(t,y)");
            // Passed to the integrators so a long run stops when the user cancels.
            Action check = () => CheckCancelled(context);
            Differential.Trajectory trajectory;
            if (bvp)
            {
                string boundary = FunctionName(args[1], context, 2);
                // All units are null, so every B(ya,yb) component must be dimensionless or a plain
                // zero; boundary residuals are not scaled.
                MItem[] dimensionless = new MItem[start.Length];
                trajectory = Differential.SolveOdeBvp(rhs, (ya, yb) => ReadComponents(Call(context, boundary, Components(ya, state, scales), Components(yb, state, scales)), dimensionless, "B(ya,yb)"), time.Start, normalized, time.End, intervals, tolerance, check);
            }
            else
                trajectory = Differential.SolveOde(rhs, time.Start, normalized, time.End, intervals, tolerance, check);
            int rows = trajectory.Times.Length, dimension = start.Length;
            TNumber[,] data = new TNumber[rows, dimension + 1];
            for (int i = 0; i < rows; i++)
            {
                data[i, 0] = time.Quantity(trajectory.Times[i]);
                for (int j = 0; j < dimension; j++) data[i, j + 1] = new Quantity(trajectory.Values[i][j] * scales[j], state[j]).Number();
            }
            // Two time columns followed by CoefficientsPerComponent coefficients per component;
            // the product is computed in long so the 200000-cell limit is compared without int
            // overflow.
            int stride = 2 + dimension * Differential.DenseStep.CoefficientsPerComponent;
            if ((long)stride * trajectory.DenseSteps.Count > 200000) throw new InvalidOperationException("Слишком много адаптивных шагов для хранения решения на листе. Сократите интервал.");
            TNumber[,] dense = new TNumber[trajectory.DenseSteps.Count, stride];
            for (int i = 0; i < trajectory.DenseSteps.Count; i++)
            {
                Differential.DenseStep step = trajectory.DenseSteps[i];
                dense[i, 0] = time.Quantity(step.Start);
                dense[i, 1] = time.Quantity(step.End);
                // Coefficients are laid out component by component, so k divided by
                // CoefficientsPerComponent picks the component whose scale restores dimensional
                // values; they are stored without units, and OdeAt reattaches them from the unit
                // row.
                for (int k = 0; k < step.Coefficients.Length; k++) dense[i, k + 2] = new TNumber(step.Coefficients[k] * scales[k / Differential.DenseStep.CoefficientsPerComponent]);
            }
            // Record layout: marker, sample table, dense-step table, unit row.
            return Record(OdeTag, new TMatrix(data), new TMatrix(dense), state);
        }

        /// <summary>
        /// Binary search finds the first dense step whose end is not before x in the direction of
        /// integration, so backward runs work too. Example: steps [0,0.5] and [0.5,1] with x=0.7:
        /// step 0 ends at 0.5, before 0.7, so lo becomes 1; that step gives fraction
        /// (0.7−0.5)/(1−0.5)=0.4.
        /// </summary>
        private static TNumber OdeAt(TMatrix record, TNumber at)
        {
            TMatrix data = (TMatrix)record[0, 1].obj;
            TMatrix dense = (TMatrix)record[0, 2].obj;
            Quantity a = ReadScalar(dense[0, 0], "t"), b = ReadScalar(dense[dense.GetLength(0) - 1, 1], "t");
            // The query is converted to the unit of the stored time range; x outside that range
            // raises an error instead of extrapolating.
            double x = ReadScalar(at, "t").In(CommonUnit(a, b, "t"), "t", true);
            if (x < Math.Min(a.Value, b.Value) || x > Math.Max(a.Value, b.Value)) throw new ArgumentException("Точка t вне рассчитанного интервала.");
            bool forward = a.Value < b.Value;
            int lo = 0, hi = dense.GetLength(0) - 1;
            while (lo < hi)
            {
                int middle = (lo + hi) / 2;
                double value = ReadScalar(dense[middle, 1], "t").Value;
                if (forward ? x > value : x < value) lo = middle + 1; else hi = middle;
            }
            double start = ReadScalar(dense[lo, 0], "t").Value, end = ReadScalar(dense[lo, 1], "t").Value;
            double fraction = (x - start) / (end - start);
            TNumber[] values = new TNumber[data.GetLength(1) - 1];
            for (int i = 0; i < values.Length; i++)
            {
                int index = 2 + Differential.DenseStep.CoefficientsPerComponent * i;
                // Five consecutive coefficients from the component's block are evaluated at the
                // fraction; the value is dimensional because the coefficients were stored already
                // multiplied by their scales.
                double scaled = Differential.DenseStep.Evaluate(fraction, dense[lo, index].obj.ToDouble(), dense[lo, index + 1].obj.ToDouble(), dense[lo, index + 2].obj.ToDouble(), dense[lo, index + 3].obj.ToDouble(), dense[lo, index + 4].obj.ToDouble());
                values[i] = new Quantity(scaled, ReadScalar(((TMatrix)record[0, 3].obj)[0, i], "единица y(t)").Unit).Number();
            }
            return Vector(values);
        }

        /// <summary>
        /// Method of lines on one space coordinate; tableOnly, set for Numol and numol, returns the
        /// flat t, x, u table instead of a record.
        /// </summary>
        private static TNumber SolvePde(Entry[] args, Store context, bool tableOnly)
        {
            string rhsName = FunctionName(args[0], context, 5), initialName = FunctionName(args[1], context, 1);
            string leftName = FunctionName(args[2], context, 1), rightName = FunctionName(args[3], context, 1);
            Axis space = ReadAxis(args[4], args[5], context, "пространственные границы"), time = ReadAxis(args[6], args[7], context, "временные границы");
            int spaceSteps = ReadInt(args[8], context, "пространственные интервалы", 3, 400), timeSteps = ReadInt(args[9], context, "временные интервалы", 1, 2000);
            // In the 11 and 13 argument forms the tolerance is the last argument.
            double tolerance = args.Length == 11 || args.Length == 13 ? ReadTolerance(args[args.Length - 1], context) : Setting(context, "TOL", DefaultTolerance);
            // The component count is taken from I(x) at the midpoint of the space interval.
            Quantity[] initial = ReadVector(Call(context, initialName, space.Quantity(space.Start / 2 + space.End / 2)), "I(x) в середине отрезка");
            int dimension = initial.Length;
            // The grid size is computed in long; up to 16 components and at most 200000 stored
            // values.
            if (dimension > MaxVariables || (long)(spaceSteps + 1) * (timeSteps + 1) * dimension > 200000) throw new ArgumentException("Уменьшите сетку: до 16 компонент и до 200 000 значений.");
            // Without the optional pair every component defaults to false, which is Dirichlet;
            // true means Neumann.
            bool[] leftTypes = ReadBoundaryTypes(context, args.Length >= 12 ? args[10] : null, dimension);
            bool[] rightTypes = ReadBoundaryTypes(context, args.Length >= 12 ? args[11] : null, dimension);
            Quantity[] at0 = ReadVector(Call(context, initialName, space.Quantity(space.Start)), "I(x₀)"), at1 = ReadVector(Call(context, initialName, space.Quantity(space.End)), "I(x₁)");
            Quantity[] left = ReadVector(Call(context, leftName, time.Quantity(time.Start)), "L(t₀)"), right = ReadVector(Call(context, rightName, time.Quantity(time.Start)), "R(t₀)");
            if (at0.Length != dimension || at1.Length != dimension || left.Length != dimension || right.Length != dimension) throw new ArgumentException("Начальные и граничные функции должны возвращать одинаковое число компонент.");
            MItem[] state = new MItem[dimension];
            for (int i = 0; i < dimension; i++)
            {
                state[i] = new[] { initial[i], at0[i], at1[i], leftTypes[i] ? (Quantity?)null : left[i], rightTypes[i] ? (Quantity?)null : right[i] }.FirstOrDefault(q => q != null && !q.Value.IsPlainZero)?.Unit;
                // When every initial value is a plain zero, the unit is recovered from a Neumann
                // flux by multiplying by the space unit (order −1); for example, K/m on an x axis
                // in m gives K.
                if (state[i] == null && initial[i].IsPlainZero && at0[i].IsPlainZero && at1[i].IsPlainZero)
                {
                    Quantity? neumann = leftTypes[i] && left[i].Unit != null ? left[i] : (rightTypes[i] && right[i].Unit != null ? right[i] : default(Quantity?));
                    if (neumann != null && neumann.Value.Unit != null) state[i] = DerivativeUnit(neumann.Value.Unit, space.Unit, -1);
                }
            }
            MItem[] spaceUnits = state.Select(u => DerivativeUnit(u, space.Unit, 1)).ToArray();
            MItem[] secondUnits = state.Select(u => DerivativeUnit(u, space.Unit, 2)).ToArray();
            MItem[] timeUnits = state.Select(u => DerivativeUnit(u, time.Unit, 1)).ToArray();
            // Dirichlet boundary functions return the state unit and Neumann ones the gradient
            // unit.
            MItem[] leftUnits = state.Select((u, i) => leftTypes[i] ? spaceUnits[i] : u).ToArray();
            MItem[] rightUnits = state.Select((u, i) => rightTypes[i] ? spaceUnits[i] : u).ToArray();
            // Neumann values are multiplied by the interval length to put them on the state's
            // scale; for example, 2 K/m over 0.5 m contributes 1 K.
            double length = Math.Abs(space.End - space.Start);
            double[] scales = new double[dimension];
            for (int i = 0; i < dimension; i++)
            {
                double innerScale = Math.Max(Math.Abs(initial[i].In(state[i], "I(x)")), Math.Max(Math.Abs(at0[i].In(state[i], "I(x₀)")), Math.Abs(at1[i].In(state[i], "I(x₁)"))));
                double leftScale = Math.Abs(left[i].In(leftUnits[i], "L(t₀)")) * (leftTypes[i] ? length : 1);
                double rightScale = Math.Abs(right[i].In(rightUnits[i], "R(t₀)")) * (rightTypes[i] ? length : 1);
                // Each scale is the largest of these magnitudes, or 1 when all are zero.
                scales[i] = NonzeroScale(Math.Max(innerScale, Math.Max(leftScale, rightScale)));
            }
            // F receives dimensional t, x, u, uₓ and uₓₓ and its result is converted to
            // time-derivative units; the I, L and R callbacks return values divided by the scales,
            // matching the scaled state.
            Differential.PdeSolution solution = Differential.SolvePde((t, x, y, yx, yxx) => NumericalComponents(() => Call(context, rhsName, time.Quantity(t), space.Quantity(x), Components(y, state, scales), Components(yx, spaceUnits, scales), Components(yxx, secondUnits, scales)), timeUnits, scales, "F(t,x,u,ux,uxx)"), x => ReadComponents(Call(context, initialName, space.Quantity(x)), state, "I(x)", scales), t => ReadComponents(Call(context, leftName, time.Quantity(t)), leftUnits, "L(t)", scales), t => ReadComponents(Call(context, rightName, time.Quantity(t)), rightUnits, "R(t)", scales), leftTypes, rightTypes, space.Start, space.End, spaceSteps, time.Start, time.End, timeSteps, tolerance, () => CheckCancelled(context));
            TNumber[,] spaceData = new TNumber[solution.Space.Length, 1];
            for (int i = 0; i < solution.Space.Length; i++) spaceData[i, 0] = space.Quantity(solution.Space[i]);
            TNumber[,] data = new TNumber[solution.Times.Length, 1 + solution.Space.Length * dimension];
            for (int i = 0; i < solution.Times.Length; i++)
            {
                data[i, 0] = time.Quantity(solution.Times[i]);
                // Each time row is flattened space point by space point with all components
                // together, so j % dimension selects the component.
                for (int j = 0; j < solution.Values[i].Length; j++) data[i, j + 1] = new Quantity(solution.Values[i][j] * scales[j % dimension], state[j % dimension]).Number();
            }
            TMatrix xAxis = new TMatrix(spaceData), tableData = new TMatrix(data);
            return tableOnly ? PdeTable(xAxis, tableData) : Record(PdeTag, xAxis, tableData, state);
        }

        /// <summary>
        /// Example: 3 space nodes, 2 times and 1 component give data with 4 columns; the table gets
        /// 6 rows of t, x, u, with row index ti·3+xi.
        /// </summary>
        private static TNumber PdeTable(TMatrix space, TMatrix data)
        {
            int spaceCount = space.GetLength(0), timeCount = data.GetLength(0), dimension = (data.GetLength(1) - 1) / spaceCount;
            TNumber[,] table = new TNumber[spaceCount * timeCount, dimension + 2];
            for (int ti = 0; ti < timeCount; ti++) for (int xi = 0; xi < spaceCount; xi++) { int row = ti * spaceCount + xi; table[row, 0] = data[ti, 0]; table[row, 1] = space[xi, 0]; for (int j = 0; j < dimension; j++) table[row, j + 2] = data[ti, 1 + dimension * xi + j]; }
            return new TMatrix(table);
        }

        /// <summary>
        /// Bilinear interpolation: the column pair gives the neighbouring x nodes, the row pair the
        /// neighbouring times, and x is interpolated first, then t.
        /// </summary>
        private static TNumber PdeAt(TMatrix record, TNumber atX, TNumber atT)
        {
            TMatrix space = (TMatrix)record[0, 1].obj, data = (TMatrix)record[0, 2].obj;
            Tuple<int, double, double> x = Locate(space, 0, atX, "x"), t = Locate(data, 0, atT, "t");
            int dimension = (data.GetLength(1) - 1) / space.GetLength(0);
            TNumber[] values = new TNumber[dimension];
            for (int i = 0; i < dimension; i++)
            {
                int column = x.Item1 * dimension + i + 1;
                Quantity a = ReadScalar(data[t.Item1, column], "u(x,t)"), b = ReadScalar(data[t.Item1, column + dimension], "u(x,t)");
                Quantity c = ReadScalar(data[t.Item1 + 1, column], "u(x,t)"), d = ReadScalar(data[t.Item1 + 1, column + dimension], "u(x,t)");
                MItem unit = ReadScalar(((TMatrix)record[0, 3].obj)[0, i], "единица u(x,t)").Unit;
                values[i] = new Quantity(Lerp(Lerp(a.Value, b.Value, x.Item2), Lerp(c.Value, d.Value, x.Item2), t.Item2), unit).Number();
            }
            return Vector(values);
        }

        private static double Lerp(double first, double last, double fraction) { return (1 - fraction) * first + fraction * last; }

        /// <summary>
        /// Returns the lower node index, the fraction of the way across the cell and the cell
        /// width. The search keeps x between nodes lo and hi. Example: nodes 0, 1, 2 and x=1.5:
        /// middle 1 is not above x, so lo becomes 1 and the fraction is 0.5; x at the last node
        /// gives the last cell with fraction 1.
        /// </summary>
        private static Tuple<int, double, double> Locate(TMatrix axis, int column, TNumber at, string name)
        {
            Quantity first = ReadScalar(axis[0, column], name); int lo = 0, hi = axis.GetLength(0) - 1; Quantity last = ReadScalar(axis[hi, column], name);
            double x = ReadScalar(at, name).In(CommonUnit(first, last, name), name, true);
            if (x < Math.Min(first.Value, last.Value) || x > Math.Max(first.Value, last.Value)) throw new ArgumentException("Точка " + name + " вне рассчитанного интервала.");
            bool forward = first.Value < last.Value;
            // Comparing against forward flips the test for descending axes.
            while (hi - lo > 1) { int middle = (lo + hi) / 2; if (x >= ReadScalar(axis[middle, column], name).Value == forward) lo = middle; else hi = middle; }
            double a = ReadScalar(axis[lo, column], name).Value, h = ReadScalar(axis[hi, column], name).Value - a;
            return Tuple.Create(lo, (x - a) / h, h);
        }

        private static Axis ReadAxis(Entry start, Entry end, Store context, string name) { return Axis.Create(WorksheetScalar(context, start, name), WorksheetScalar(context, end, name), name); }

        /// <summary>
        /// The value must be dimensionless, integral and within [min, max]; 2.5 or 3 m raise an
        /// error.
        /// </summary>
        private static int ReadInt(Entry expression, Store context, string label, int min, int max)
        {
            double value = ReadScalar(Evaluate(context, expression), label).In(null, label, false);
            if (value != Math.Truncate(value) || value < min || value > max) throw new ArgumentException(label + ": требуется целое от " + min + " до " + max + ".");
            return (int)value;
        }

        /// <summary>
        /// The same range as Setting.
        /// </summary>
        private static double ReadTolerance(Entry expression, Store context)
        {
            double value = ReadScalar(Evaluate(context, expression), "Допуск").In(null, "", false);
            if (value < 1e-14 || value > 0.1) throw new ArgumentException("Допуск должен быть от 1e-14 до 0,1.");
            return value;
        }

        /// <summary>
        /// A single component comes back as a scalar because Vector unwraps one-element arrays.
        /// </summary>
        private static TNumber Components(double[] values, MItem[] units, double[] scales = null) { return Vector(values.Select((v, i) => new Quantity(v * (scales == null ? 1 : scales[i]), units[i]).Number()).ToArray()); }

        /// <summary>
        /// The count must match the expected units; each component is converted to its unit and
        /// divided by its scale.
        /// </summary>
        private static double[] ReadComponents(TNumber value, MItem[] units, string name, double[] scales = null)
        {
            Quantity[] q = ReadVector(value, name); if (q.Length != units.Length) throw new ArgumentException(name + " должна возвращать " + units.Length + " компонент(ы).");
            double[] result = new double[units.Length];
            for (int i = 0; i < result.Length; i++) result[i] = q[i].In(units[i], name + ", компонента " + (i + 1)) / (scales == null ? 1 : scales[i]);
            return result;
        }

        /// <summary>
        /// Domain errors and non-real or non-finite results become a NaN vector instead of an
        /// exception, leaving the numeric core to deal with the failed evaluation.
        /// </summary>
        private static double[] NumericalComponents(Func<TNumber> evaluate, MItem[] units, double[] scales, string name)
        {
            try { return ReadComponents(evaluate(), units, name, scales); }
            catch (GeneralException ex) when (IsDomainError(ex)) { return Enumerable.Repeat(double.NaN, units.Length).ToArray(); }
            catch (InvalidTrialException) { return Enumerable.Repeat(double.NaN, units.Length).ToArray(); }
        }

        /// <summary>
        /// A single code applies to every component; otherwise one code per component is needed, 0
        /// for Dirichlet and 1 for Neumann, and any other count or value raises an error.
        /// </summary>
        private static bool[] ReadBoundaryTypes(Store context, Entry expression, int components)
        {
            if (expression == null) return new bool[components];
            Quantity[] values = ReadVector(Evaluate(context, expression), "Типы краевых условий");
            if (values.Length != 1 && values.Length != components) throw new ArgumentException("Укажите один тип для всей границы или по типу для каждой компоненты.");
            double[] codes = values.Select(q => q.In(null, "", false)).ToArray();
            if (codes.Any(v => v != 0 && v != 1)) throw new ArgumentException("Тип краевого условия должен быть 0 (Дирихле) или 1 (Нейман).");
            return Enumerable.Range(0, components).Select(i => codes[codes.Length == 1 ? 0 : i] == 1).ToArray();
        }

        /// <summary>
        /// Units are stored as the value 1 carrying each unit; a dimensionless component is stored
        /// as a plain 1.
        /// </summary>
        private static TNumber Record(string tag, TNumber first, TNumber second, MItem[] units)
        {
            TNumber[,] tags = new TNumber[1, units.Length]; for (int i = 0; i < units.Length; i++) tags[0, i] = new Quantity(1, units[i]).One();
            return new TMatrix(new[,] { { new TDouble("\"" + tag + "\""), first, second, new TMatrix(tags) } });
        }

        /// <summary>
        /// Besides the marker, the shapes are checked. ODE: at least two samples and columns, one
        /// unit per component, and dense columns equal to 2 plus components times
        /// CoefficientsPerComponent. PDE: a single space column with at least two nodes, at least
        /// two time rows, and data columns minus one equal to nodes times components.
        /// </summary>
        private static TMatrix ReadRecord(Entry expression, Store context, string tag)
        {
            TMatrix record = Evaluate(context, expression).obj as TMatrix;
            if (record != null && record.GetLength(0) == 1 && record.GetLength(1) == 4)
            {
                TDouble marker = record[0, 0].obj as TDouble; TMatrix first = record[0, 1].obj as TMatrix, second = record[0, 2].obj as TMatrix, labels = record[0, 3].obj as TMatrix;
                if (marker != null && marker.isText && marker.Text.Trim('"') == tag && first != null && second != null && labels != null && labels.GetLength(0) == 1)
                {
                    bool wellFormed = tag == OdeTag ? first.GetLength(0) >= 2 && first.GetLength(1) >= 2 && second.GetLength(0) >= 1 && labels.GetLength(1) == first.GetLength(1) - 1 && second.GetLength(1) == 2 + (first.GetLength(1) - 1) * Differential.DenseStep.CoefficientsPerComponent
                        : tag == PdeTag && first.GetLength(0) >= 2 && first.GetLength(1) == 1 && second.GetLength(0) >= 2 && second.GetLength(1) > 1 && second.GetLength(1) - 1 == first.GetLength(0) * labels.GetLength(1);
                    if (wellFormed) return record;
                }
            }
            throw new ArgumentException(tag == OdeTag ? "Передайте результат Odesolve." : "Передайте результат Pdesolve.");
        }

        /// <summary>
        /// A plain zero adopts the other side's unit, and two plain zeros give null; otherwise the
        /// dimensions must agree and the first unit is kept.
        /// </summary>
        private static MItem CommonUnit(Quantity first, Quantity second, string purpose)
        {
            if (first.IsPlainZero) return second.Unit;
            if (!second.IsPlainZero) RequireSameUnit(first.Unit, second.Unit, purpose);
            return first.Unit;
        }

        /// <summary>
        /// Compatibility is tested by dividing one unit by the other; a quotient without units
        /// passes, so km and m are compatible, and In then converts by the same division.
        /// </summary>
        private static void RequireSameUnit(MItem actual, MItem expected, string purpose)
        {
            if (ReferenceEquals(actual, expected)) return;
            if (actual == null || expected == null || (new Quantity(1, actual).Number() / new Quantity(1, expected).Number()).obj.HasUnits) throw new ArgumentException("Несовместимая размерность: " + purpose + ".");
        }

        /// <summary>
        /// Divides the state unit by the axis unit raised to the order, so a negative order
        /// multiplies; null means dimensionless.
        /// </summary>
        private static MItem DerivativeUnit(MItem state, MItem axis, int order) { BaseEntry value = (new Quantity(1, state).One() / new Quantity(1, axis).One().Power(new TNumber(order))).obj; return value.HasUnits ? value.Units : null; }

        private static Entry ToEntry(TNumber value) { return Entry.Create(value.obj.ToTerms()); }
        private static TNumber Vector(TNumber[] values, bool scalarWhenSingle = true) { if (values.Length == 1 && scalarWhenSingle) return values[0]; TNumber[,] result = new TNumber[values.Length, 1]; for (int i = 0; i < values.Length; i++) result[i, 0] = values[i]; return new TMatrix(result); }

        /// <summary>
        /// A non-matrix counts as one item; only one-row or one-column matrices with at least one
        /// element are accepted.
        /// </summary>
        private static TNumber[] VectorItems(TNumber value, string purpose)
        {
            TMatrix matrix = value.obj as TMatrix; if (matrix == null) return new[] { value };
            int rows = matrix.GetLength(0), columns = matrix.GetLength(1); if ((rows != 1 && columns != 1) || rows * columns == 0) throw new ArgumentException(purpose + " должен быть скаляром, строкой или столбцом.");
            int count = Math.Max(rows, columns); TNumber[] result = new TNumber[count]; for (int i = 0; i < count; i++) result[i] = rows == 1 ? matrix[0, i] : matrix[i, 0];
            return result;
        }

        private static Quantity[] ReadVector(TNumber value, string purpose) { return VectorItems(value, purpose).Select(item => ReadScalar(item, purpose)).ToArray(); }

        /// <summary>
        /// Evaluates in a child store and copies its region dependencies to the caller, so
        /// everything the evaluation read is recorded there.
        /// </summary>
        private static Quantity WorksheetScalar(Store context, Entry expression, string purpose)
        {
            using (Store store = EvaluationStore(context))
            {
                Quantity result = ReadNativeScalar(expression, store, purpose); context.RegionDependencies.AddRange(store.RegionDependencies); return result;
            }
        }

        private static Quantity[] WorksheetVector(Store context, Entry expression, string purpose)
        {
            using (Store store = EvaluationStore(context))
            {
                Quantity[] result = ReadNativeVector(expression, store, purpose); context.RegionDependencies.AddRange(store.RegionDependencies); return result;
            }
        }

        /// <summary>
        /// A plain zero (value 0 with no unit) triggers UnitOfZero, which tries to recover a unit
        /// from the expression's structure.
        /// </summary>
        private static Quantity ReadNativeScalar(Entry expression, Store store, string purpose)
        {
            Quantity result = ReadScalar(Computation.NumericCalculation(expression, store), purpose);
            return result.IsPlainZero ? new Quantity(0d, UnitOfZero(expression, store, 0)) : result;
        }

        private static Quantity[] ReadNativeVector(Entry expression, Store store, string purpose)
        {
            Quantity[] values = ReadVector(Computation.NumericCalculation(expression, store), purpose);
            if (!values.Any(quantity => quantity.IsPlainZero)) return values;
            Entry unwrapped = Unwrap(expression);
            // Follows at most 12 variable definitions to reach a mat literal; for example, v
            // defined as w and w defined as mat(…) leads to the literal.
            for (int step = 0; step < 12 && unwrapped.Type == TermType.Operand && store.Contains(unwrapped, out Definition definition) && !definition.IsFunction && definition.Result != null; step++)
                unwrapped = Unwrap(definition.Result);
            if (IsFunction(unwrapped, Functions.Mat, "mat"))
            {
                Entry[] terms = SplitBlock(unwrapped, int.MaxValue);
                // Zeros are matched to literal items only when the counts agree, so each item
                // pairs with its value.
                if (terms.Length == values.Length) for (int i = 0; i < values.Length; i++) if (values[i].IsPlainZero) values[i] = new Quantity(0d, UnitOfZero(terms[i], store, 0));
            }
            else if (values.Length == 1 && values[0].IsPlainZero) values[0] = new Quantity(0d, UnitOfZero(expression, store, 0));
            return values;
        }

        /// <summary>
        /// Recursion is capped at depth 24. Names follow their definitions; unary signs pass
        /// through; + and − take the left unit, else the right; * and / combine both units; ^
        /// raises the left unit to the evaluated exponent. Example: 0·m gives m, since 0 has no
        /// unit and m does.
        /// </summary>
        private static MItem UnitOfZero(Entry raw, Store store, int depth)
        {
            if (depth >= 24 || raw == null)
                return null;
            Entry expression = Unwrap(raw); Definition definition;
            if (expression.Type == TermType.Operand)
            {
                if (store.Contains(expression, out definition) && !definition.IsFunction)
                    return UnitOfZero(definition.Result, store, depth + 1);
                return null;
            }
            if (expression.Type != TermType.Operator) return null;
            Entry[] arguments = expression.Items;
            if (arguments.Length == 1 && (expression.Text == "-" || expression.Text == "+"))
                return UnitOfZero(arguments[0], store, depth + 1);
            if (arguments.Length != 2) return null;
            switch (expression.Text)
            {
                case "*": case "/": case "^": case "+": case "-":
                    MItem left = ReadUnit(arguments[0], store, depth);
                    if (expression.Text == "^")
                    {
                        if (left == null) return null;
                        TNumber power = Computation.NumericCalculation(arguments[1], store);
                        BaseEntry powered = new Quantity(1, left).One().Power(power).obj;
                        return powered.HasUnits ? powered.Units : null;
                    }
                    MItem right = ReadUnit(arguments[1], store, depth);
                    if (expression.Text == "+" || expression.Text == "-") return left ?? right;
                    TNumber leftMultiplier = new Quantity(1, left).One(), rightMultiplier = new Quantity(1, right).One();
                    BaseEntry result = (expression.Text == "*" ? leftMultiplier * rightMultiplier : leftMultiplier / rightMultiplier).obj;
                    return result.HasUnits ? result.Units : null;
                default: return null;
            }
        }

        /// <summary>
        /// Returns the evaluated unit when there is one and recurses structurally only when the
        /// value is zero.
        /// </summary>
        private static MItem ReadUnit(Entry expression, Store store, int depth)
        {
            BaseEntry value = Computation.NumericCalculation(expression, store).obj;
            if (value.HasUnits) return value.Units;
            return value.IzZero ? UnitOfZero(expression, store, depth + 1) : null;
        }

        /// <summary>
        /// Text and non-numeric values are argument errors. A nonzero imaginary part, NaN or
        /// infinity raises InvalidTrialException instead, and inside solver callbacks that becomes
        /// a rejected trial value.
        /// </summary>
        private static Quantity ReadScalar(TNumber number, string purpose)
        {
            BaseEntry entry = number.obj;
            TDouble text = entry as TDouble;
            if (entry == null
                || !(entry.Type == BaseEntryType.Double || entry.Type == BaseEntryType.Complex || entry.Type == BaseEntryType.Fraction || entry.Type == BaseEntryType.Integer)
                || (text != null && text.isText))
                throw new ArgumentException(purpose + " должен быть вещественным числом.");
            TComplex complex = entry as TComplex;
            if (complex != null && !complex.Im.IzZero)
                throw new InvalidTrialException(purpose + " должен быть вещественным.");
            double value = complex == null ? entry.ToDouble() : complex.Re.ToDouble();
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new InvalidTrialException(purpose + " должен быть конечным.", value);
            return new Quantity(value, entry.HasUnits ? entry.Units : null);
        }

        /// <summary>
        /// The error kinds treated as trial-point failures rather than hard errors.
        /// </summary>
        private static bool IsDomainError(GeneralException ex) { Errors id = ex.ErrorId; return id == Errors.DivideByZeroException || id == Errors.DomainException || id == Errors.DomainExceptionPerhaps || id == Errors.ValueNonPositive || id == Errors.ValueZero; }

        private static void CheckCancelled(Store context)
        {
            if (context.Cancel || context.ActionAborted)
                throw new InterruptCalculationException();
        }

        /// <summary>
        /// Cancellation is checked before every nested evaluation; the child store evaluates
        /// numerically with units kept.
        /// </summary>
        private static Store EvaluationStore(Store context)
        {
            CheckCancelled(context); return new Store(context) { Optimization = OptimizationType.Numeric, IgnoreUnits = false };
        }

        private static TNumber Evaluate(Store context, Entry expression)
        {
            using (Store store = EvaluationStore(context))
            {
                TNumber value = Computation.NumericCalculation(expression, store); context.RegionDependencies.AddRange(store.RegionDependencies); return value;
            }
        }

        /// <summary>
        /// Checks for a definition with arity arguments by probing with zeros; the name must be
        /// passed bare, without brackets or arguments.
        /// </summary>
        private static string FunctionName(Entry expression, Store context, int arity)
        {
            Entry entry = Unwrap(expression);
            if (entry.Type == TermType.Operand && !string.IsNullOrEmpty(entry.Text))
            {
                Entry[] arguments = Enumerable.Repeat(new Entry("0"), arity).ToArray();
                Definition definition;
                if (context.Contains(new Entry(entry.Text, TermType.Function, arguments), out definition) && definition.IsFunction)
                    return entry.Text;
            }
            throw new ArgumentException("Определите выше имя функции от " + arity + " аргумент(ов) и передайте его без скобок.");
        }

        /// <summary>
        /// Numeric arguments are turned into terms and evaluated as name(args) in a child store.
        /// </summary>
        private static TNumber Call(Store context, string name, params TNumber[] arguments) { return Evaluate(context, new Entry(name, TermType.Function, arguments.Select(ToEntry).ToArray())); }

        private static double NonzeroScale(double x) { return x > 0 ? x : 1; }
        /// <summary>
        /// The magnitude of a nonzero value with units, floored at 1e-12, and 1 for plain numbers
        /// or zero.
        /// </summary>
        private static double Coordinate(Quantity quantity) { return quantity.Unit == null || quantity.Value == 0 ? 1 : Math.Max(Math.Abs(quantity.Value), 1e-12); }

        /// <summary>
        /// Message is the function name and detail, and it is returned both as Message and as the
        /// worksheet error text.
        /// </summary>
        private sealed class SolverException : GeneralException
        {
            private readonly string message;
            internal SolverException(string function, string detail)
                : base(Errors.ArgumentUnknown) { message = function + ": " + detail; }

            public override string Message { get { return message; } }

            public override string GetErrorText(SessionProfile profile) { return message; }
        }

        /// <summary>
        /// A null Unit means dimensionless; a plain zero is 0 without a unit and is treated as
        /// compatible with any unit.
        /// </summary>
        private readonly struct Quantity
        {
            internal readonly double Value;
            internal readonly MItem Unit;
            internal bool IsPlainZero { get { return Unit == null && Value == 0; } }
            internal Quantity(double value, MItem unit) { Value = value; Unit = unit; }
            internal TNumber Number() { TDouble result = new TDouble(Value); if (Unit != null) result.Units = Unit; return result; }
            internal TNumber One() { return new Quantity(1, Unit).Number(); }
            /// <summary>
            /// Example: 1500 m converted to km gives 1.5. With zeroCompatible false, a plain zero
            /// must also pass the unit check.
            /// </summary>
            internal double In(MItem target, string purpose, bool zeroCompatible = true)
            {
                if (ReferenceEquals(Unit, target) || (zeroCompatible && IsPlainZero)) return Value;
                RequireSameUnit(Unit, target, purpose);
                return (Number() / new Quantity(1, target).Number()).obj.ToDouble();
            }
        }

        /// <summary>
        /// Both ends are converted to one common unit, and Quantity(value) puts that unit back on
        /// raw numbers.
        /// </summary>
        private readonly struct Axis
        {
            internal readonly MItem Unit;
            internal readonly double Start, End;
            private Axis(double start, double end, MItem unit) { Start = start; End = end; Unit = unit; }
            internal static Axis Create(Quantity start, Quantity end, string purpose) { MItem unit = CommonUnit(start, end, purpose); return new Axis(start.In(unit, purpose), end.In(unit, purpose), unit); }
            internal TNumber Quantity(double value) { return new OptimizationPlugin.Quantity(value, Unit).Number(); }
        }

        /// <summary>
        /// Derives from ArithmeticException, so outside solver callbacks TryEvaluateExpression
        /// wraps it like other arithmetic errors; Value carries the offending number, or NaN by
        /// default.
        /// </summary>
        private sealed class InvalidTrialException : ArithmeticException
        {
            internal readonly double Value;
            internal InvalidTrialException(string message, double value = double.NaN) : base(message) { Value = value; }
        }

        /// <summary>
        /// Arguments are bare names with a worksheet value, or OptGuess(name, guess); guesses fix
        /// each unknown's unit and scale.
        /// </summary>
        private sealed class PointModel
        {
            internal readonly Entry[] Variables; internal readonly double[] Initial;
            private readonly Quantity[] guesses; private readonly double[] scales; private readonly Store context;
            internal PointModel(Store context, IEnumerable<Entry> parameters)
            {
                this.context = context; Entry[] raw = parameters.Select(Unwrap).ToArray(); Variables = new Entry[raw.Length]; guesses = new Quantity[raw.Length];
                HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < raw.Length; i++)
                {
                    Entry parameter = raw[i]; bool guess = parameter.Type == TermType.Function && parameter.Text == "OptGuess" && parameter.ArgsCount == 2;
                    Entry variable = guess ? Unwrap(parameter.Items[0]) : parameter;
                    // Quoted names, text and numbers are rejected.
                    if (variable.Type != TermType.Operand || string.IsNullOrEmpty(variable.Text) || variable.Text.StartsWith("'", StringComparison.Ordinal) || variable.Text.StartsWith("\"", StringComparison.Ordinal) || MathMethods.IsTextOrNumber(variable)) throw new ArgumentException("Ожидается имя переменной или OptGuess(переменная, приближение).");
                    // A bare name without a worksheet definition has no starting value.
                    Definition definition; if (!guess && !context.Contains(variable, out definition)) throw new ArgumentException("Задайте начальное приближение на листе или в OptGuess.");
                    if (!names.Add(variable.Text)) throw new ArgumentException("Имена неизвестных должны быть различными.");
                    Variables[i] = variable; guesses[i] = WorksheetScalar(context, guess ? parameter.Items[1] : variable, "Начальное приближение " + variable.Text);
                }
                // Same scaling rule as Genfit: a dimensional nonzero guess starts at ±1.
                scales = guesses.Select(Coordinate).ToArray(); Initial = guesses.Select((v, i) => v.Value / scales[i]).ToArray();
            }
            private TNumber Variable(int index, double point) { return new Quantity(point * scales[index], guesses[index].Unit).Number(); }
            internal TNumber Result(double[] point) { return Vector(point.Select((value, i) => Variable(i, value)).ToArray()); }
            /// <summary>
            /// For each point the unknowns are defined with their dimensional values in a new child
            /// store, and the evaluation's dependencies are copied to the caller.
            /// </summary>
            internal T[] At<T>(double[] point, Func<Store, T[]> evaluate)
            {
                using (Store store = EvaluationStore(context))
                {
                    for (int i = 0; i < Variables.Length; i++) store.AddDefinition(Variables[i].Text, ToEntry(Variable(i, point[i])));
                    T[] result = evaluate(store); context.RegionDependencies.AddRange(store.RegionDependencies); return result;
                }
            }
        }

        /// <summary>
        /// Evaluating at the initial point during construction fixes the residual count, each
        /// residual's unit and its scale; later evaluations must produce the same count.
        /// </summary>
        private sealed class ResidualRow
        {
            private readonly Entry expression; private readonly PointModel model; private readonly bool scalarOnly;
            private readonly MItem[] units; private readonly double[] scales;
            internal readonly ConstraintKind? Kind;
            internal int Count { get { return units.Length; } }
            internal ResidualRow(Entry raw, PointModel model, bool scalarOnly, bool readComparison = true, bool relative = false)
            {
                expression = Unwrap(raw); this.model = model; this.scalarOnly = scalarOnly;
                // When readComparison is false, even an expression with a comparison operator is
                // taken as a single value.
                Kind = readComparison ? RelationKind(expression) : null;
                Pair[] pairs = model.At(model.Initial, ReadPairs);
                units = new MItem[pairs.Length]; scales = new double[pairs.Length];
                for (int i = 0; i < pairs.Length; i++)
                {
                    Pair pair = pairs[i]; units[i] = CommonUnit(pair.Left, pair.Right, "стороны уравнения или ограничения");
                    scales[i] = relative && units[i] != null ? NonzeroScale(Math.Max(Math.Abs(pair.Left.Value), Math.Abs(pair.Right.Value))) : 1;
                }
            }
            private Pair[] ReadPairs(Store store)
            {
                // A scalar side is repeated to match the other, and a plain zero side is accepted
                // against any length. Example: mat(x,y)=0 gives two pairs, each with a right side
                // of 0.
                Quantity[] left = Read(Kind.HasValue ? expression.Items[0] : expression, store);
                // With no relation the right side is the default Quantity, a plain zero, so the
                // residual is the value itself.
                if (!Kind.HasValue) return left.Select(q => new Pair(q, default(Quantity))).ToArray();
                Quantity[] right = Read(expression.Items[1], store);
                if (left.Length != right.Length && !(left.Length == 1 && left[0].IsPlainZero) && !(right.Length == 1 && right[0].IsPlainZero)) throw new ArgumentException("Размеры сторон уравнения должны совпадать.");
                Pair[] result = new Pair[Math.Max(left.Length, right.Length)];
                for (int i = 0; i < result.Length; i++) result[i] = new Pair(left[left.Length == 1 ? 0 : i], right[right.Length == 1 ? 0 : i]);
                return result;
            }
            private Quantity[] Read(Entry term, Store store) { return scalarOnly ? new[] { ReadNativeScalar(term, store, "Целевая функция или ограничение") } : ReadNativeVector(term, store, "Невязка"); }
            internal double[] Evaluate(double[] point)
            {
                // Evaluation failures become residual values instead of exceptions: division by
                // zero gives −∞, a non-positive value +∞, other domain errors NaN, and
                // InvalidTrialException its stored value.
                try
                {
                    Pair[] pairs = model.At(point, ReadPairs);
                    if (pairs.Length != Count) throw new ArgumentException("Число невязок должно быть постоянным.");
                    double[] residuals = new double[Count];
                    // When the unit fixed at the initial point is null, it is worked out again
                    // from the current pair.
                    for (int i = 0; i < Count; i++) { Pair pair = pairs[i]; MItem unit = units[i] ?? CommonUnit(pair.Left, pair.Right, "стороны уравнения или ограничения"); residuals[i] = pair.Left.In(unit, "невязка") / scales[i] - pair.Right.In(unit, "невязка") / scales[i]; }
                    return residuals;
                }
                catch (GeneralException ex) when (IsDomainError(ex)) { return Enumerable.Repeat(ex.ErrorId == Errors.DivideByZeroException ? double.NegativeInfinity : (ex.ErrorId == Errors.ValueNonPositive ? double.PositiveInfinity : double.NaN), Count).ToArray(); }
                catch (InvalidTrialException ex) { return Enumerable.Repeat(ex.Value, Count).ToArray(); }
            }
            /// <summary>
            /// A positive value means violated for every kind. Example: x ≥ 2 at x=1.5 evaluates to
            /// −0.5, flipped to 0.5; for x &gt; 2, adding 2·tolerance demands that x sit at least
            /// that far inside.
            /// </summary>
            internal double[] Violations(double[] point, double tolerance)
            {
                double[] values = Evaluate(point);
                bool flip = Kind.GetValueOrDefault() == ConstraintKind.Greater || Kind.GetValueOrDefault() == ConstraintKind.GreaterOrEqual;
                bool strict = Kind.GetValueOrDefault() == ConstraintKind.Greater || Kind.GetValueOrDefault() == ConstraintKind.Less;
                for (int i = 0; i < values.Length; i++) values[i] = (flip ? -values[i] : values[i]) + (strict ? 2 * tolerance : 0);
                return values;
            }
            private readonly struct Pair { internal readonly Quantity Left, Right; internal Pair(Quantity left, Quantity right) { Left = left; Right = right; } }
        }
    }
}
