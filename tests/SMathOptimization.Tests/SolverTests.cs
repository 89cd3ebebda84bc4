/*
 * These tests load the plug-in, check which function names and argument counts it registers, and
 * then drive each solver through worksheet text via Sheet.Run, comparing results with known
 * optima, roots and fits. The shared prefixes set starting values on the sheet, and the tests rely
 * on the solvers starting from them. Several tests check that units pass through to the answers
 * and that errors come back as each function's own message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Worksheet;
using Xunit;

namespace SMathOptimization.Tests
{
    public class SolverTests
    {
        private const string Quadratic = "f(x; y) := (x - 1)^2 + (y - 2)^2\nx := 0\ny := 0\n";
        /// <summary>
        /// mat's last two arguments are the row and column counts, so X and Y are 5-by-1 columns.
        /// The Y values follow the model m with p = 2 and q = 0.5.
        /// </summary>
        private const string Fit = "X := mat(0; 1; 2; 3; 4; 5; 1)\nY := mat(2; 3.297442541; 5.436563657; 8.963378140; 14.77811220; 5; 1)\nm(x; p; q) := p*exp(q*x)\n";

        [Fact]
        public void FunctionListGivesEachNameWithTheArgumentCountsItAnswers()
        {
            // Exactly one plug-in must be found next to the test binaries.
            TermInfo[] terms = Assert.Single(WorksheetRunner.LoadPlugins(AppContext.BaseDirectory)).GetTermsHandled(new SessionProfile());
            // Each name maps to "fewest..most arguments/number of entries". For example,
            // "Minimize" = "2..18/17" means 17 entries covering 2 to 18 arguments, one for each
            // count.
            Dictionary<string, string> counts = terms.GroupBy(term => term.Text).ToDictionary(group => group.Key, group => group.Min(t => t.Arguments.Length) + ".." + group.Max(t => t.Arguments.Length) + "/" + group.Count());
            Dictionary<string, string> expected = new Dictionary<string, string>
            {
                ["Minimize"] = "2..18/17", ["Maximize"] = "2..18/17", ["Find"] = "2..17/16", ["Minerr"] = "2..17/16", ["minerr"] = "2..17/16", ["MinerrInfo"] = "2..17/16",
                ["OptGuess"] = "2..2/1", ["SIUnitsOf"] = "1..1/1", ["RootBracket"] = "3..3/1", ["Genfit"] = "4..19/16", ["genfit"] = "4..19/16",
                ["Odesolve"] = "4..6/3", ["odesolve"] = "4..6/3", ["OdesolveBvp"] = "5..7/3", ["OdesolveAt"] = "2..2/1", ["OdesolveData"] = "1..1/1",
                ["Pdesolve"] = "10..13/4", ["pdesolve"] = "10..13/4", ["Numol"] = "10..13/4", ["numol"] = "10..13/4", ["PdesolveAt"] = "3..3/1", ["PdesolveData"] = "1..1/1"
            };
            // Both sides are sorted by key so that a differing registration order does not fail
            // the comparison.
            Assert.Equal(expected.OrderBy(pair => pair.Key), counts.OrderBy(pair => pair.Key));
            // Every listed call reaches the plug-in, which answers it (mostly with its own complaint) instead of declining.
            string sheet = string.Join("\n", terms.Select(term => term.Text + "(" + string.Join("; ", Enumerable.Repeat("1", term.Arguments.Length)) + ") ="));
            Assert.All(Sheet.Run(sheet), result => Assert.DoesNotContain("is not defined", result));
        }

        [Fact]
        public void MinimizeFindsTheMinimumOfANamedFunction()
        {
            // The quadratic is smallest at (1, 2).
            Sheet.Near(Sheet.Run(Quadratic + "Minimize(f; x; y) =")[0], 1, 2);
        }

        [Fact]
        public void MaximizeFindsTheMaximumOfAnExpression()
        {
            string[] results = Sheet.Run("x := 0\nMaximize(5 - (x - 2)^2; x) =\nMaximize(x^2; x) =");
            Sheet.Near(results[0], 2);
            // An objective that grows past the number range has no maximum to report.
            Assert.Equal("error: Maximize: The objective decreased beyond the finite numeric range.", results[1]);
        }

        [Fact]
        public void FindSolvesASystemOfEquations()
        {
            Sheet.Near(Sheet.Run("x := 0\ny := 0\nFind(sys(x + y ≡ 3; x - y ≡ 1); x; y) =")[0], 2, 1);
        }

        [Fact]
        public void MinerrGivesTheLeastSquaresCompromise()
        {
            string[] results = Sheet.Run("x := 0\nMinerr(sys(x ≡ 1; x ≡ 3); x) =\nminerr(sys(x ≡ 1; x ≡ 3); x) =");
            Sheet.Near(results[0], 2);
            Assert.Equal(results[0], results[1]);
        }

        [Fact]
        public void MinerrInfoGivesSolutionResidualsAndConvergence()
        {
            string result = Sheet.Run("x := 0\nMinerrInfo(sys(x ≡ 1; x ≡ 3); x) =")[0];
            double[] numbers = Sheet.Numbers(result);
            Assert.StartsWith("[", result);
            // The first six numbers must be 2, 1, -1, 1, 0, 1. Passing numbers[6] back in makes
            // the seventh match itself, so only the next line constrains it.
            Sheet.Near(result, 2, 1, -1, 1, 0, 1, numbers[6]);
            Assert.True(numbers[6] >= 1, result);
        }

        [Fact]
        public void OptGuessGivesAnUndefinedUnknownItsStart()
        {
            // z is undefined on the sheet, so OptGuess alone supplies its start. On its own,
            // outside a solver, it is reported as an error.
            string[] results = Sheet.Run("Find(z^2 ≡ 4; OptGuess(z; 1)) =\nOptGuess(z; 1) =");
            Sheet.Near(results[0], 2);
            Assert.Equal("error: OptGuess: OptGuess используется как аргумент Minimize, Maximize, Find или Minerr.", results[1]);
        }

        [Fact]
        public void SIUnitsOfGivesTheUnitInBaseUnits()
        {
            Assert.Equal(new[] { "1 'kg*'m/'s^2", "1 'm" }, Sheet.Run("SIUnitsOf(3*'N) =\nSIUnitsOf(5*'km) ="));
        }

        [Fact]
        public void RootBracketFindsTheRootBetweenBounds()
        {
            Assert.Equal("1.414213562", Sheet.Run("g(x) := x^2 - 2\nRootBracket(g; 0; 2) =")[0]);
        }

        [Fact]
        public void GenfitFitsTheModelCoefficients()
        {
            string[] results = Sheet.Run(Fit + "Genfit(X; Y; m; 1; 1) =\ngenfit(X; Y; m; 1; 1) =");
            Sheet.Near(results[0], 2, 0.5);
            Assert.Equal(results[0], results[1]);
        }

        [Fact]
        public void ConstraintsHoldNonStrictlyAndStrictly()
        {
            // Projecting (1, 2) onto x + y = 1 gives (0, 1), and onto x + y = 4 gives (1.5, 2.5).
            // With the strict form the answer must stay below 1 but within 1e-5 of it. Find must
            // take the negative root -2 even though it starts at 1.
            string[] results = Sheet.Run(Quadratic + "Minimize(f; x; y; sys(x + y ≤ 1)) =\nMinimize(f; x; y; x + y < 1) =\nMinimize(f; x; y; x + y ≥ 4) =\nFind(sys(x^2 ≡ 4; x < 0); OptGuess(x; 1)) =");
            Sheet.Near(results[0], 0, 1);
            double[] strict = Sheet.Numbers(results[1]);
            // The strict result must have x + y below 1 but no lower than 1 - 1e-5.
            Assert.True(strict[0] + strict[1] < 1 && strict[0] + strict[1] > 1 - 1e-5, results[1]);
            Sheet.Near(results[2], 1.5, 2.5);
            Sheet.Near(results[3], -2);
        }

        [Fact]
        public void UnitsCarryThroughAndMustMatch()
        {
            // Starting in km, the minimum is expected in m at 2500. The a, b system gives 3 m and
            // 2 m. Mixing s and m sides must fail.
            string[] results = Sheet.Run("L := 1*'km\nMinimize((L - 2500*'m)^2; L) =\na := 1*'m\nb := 1*'m\nFind(sys(a + b = 5*'m; a - b = 1*'m); a; b) =\n" +
                "Find(sys(a + b = 5*'s; a - b = 1*'m); a; b) =\nc := 0*'m\nFind(c ≡ 2*'m; c) =\n" +
                // A residual that is zero at the start, through a function, still takes the unit of its later values.
                "d(x) := x - 2*'m\nc := 2*'m\nMinimize(d(c)^2; c) =\nMinerr(sys(d(c) ≡ 0; c ≡ 3*'m); c) =");
            Assert.EndsWith(" 'm", results[0]);
            Sheet.Near(results[0], 2500);
            Assert.Matches(@"^\[\S+ 'm; \S+ 'm\]$", results[1]);
            Sheet.Near(results[1], 3, 2);
            Assert.Equal("error: Find: Несовместимая размерность: стороны уравнения или ограничения.", results[2]);
            Assert.EndsWith(" 'm", results[3]);
            Sheet.Near(results[3], 2);
            // c starts at the exact solution, so the residual is zero at once and the answer stays
            // exactly 2 m.
            Assert.Equal("2 'm", results[4]);
            // The least-squares compromise between c = 2 m and c = 3 m is 2.5.
            Sheet.Near(results[5], 2.5);
        }

        [Fact]
        public void CtolIsReadFromTheSheetWithinItsRange()
        {
            string[] results = Sheet.Run("x := 0\nCTOL := 1e-3\nFind(x^2 ≡ 2; OptGuess(x; 1)) =\nCTOL := 1\nFind(x ≡ 2; x) =");
            // With CTOL at 1e-3 the root only has to fall within 1e-3 of the square root of 2.
            Assert.True(System.Math.Abs(Sheet.Numbers(results[0])[0] - 1.414213562) < 1e-3, results[0]);
            Assert.Equal("error: Find: CTOL должен быть в диапазоне 1e-14…0,1.", results[1]);
        }

        [Fact]
        public void MistakesComeBackAsTheFunctionsOwnMessages()
        {
            // In order, these lines check RootBracket on bounds where g has the same sign and on
            // equal bounds, a Y column of 2 rows against X's 5, the undefined unknown z, one
            // equation for two unknowns, and a repeated unknown.
            string[] results = Sheet.Run(Quadratic + Fit + "g(x) := x^2 - 2\nRootBracket(g; 2; 3) =\nRootBracket(g; 1; 1) =\nGenfit(X; mat(1; 2; 2; 1); m; 1; 1) =\n" +
                "Minimize(f; x; y; z) =\nFind(x + y ≡ 3; x; y) =\nMinimize(f; x; x) =");
            Assert.Equal(new[]
            {
                "error: RootBracket: На концах отрезка f(x) должна иметь разные знаки.",
                "error: RootBracket: Границы поиска должны различаться.",
                "error: Genfit: X и Y должны содержать одинаковое число наблюдений (от числа коэффициентов до 4096).",
                "error: Minimize: Задайте начальное приближение на листе или в OptGuess.",
                "error: Find: Для Find нужно как минимум по одному уравнению на неизвестную.",
                "error: Minimize: Имена неизвестных должны быть различными."
            }, results);
        }
    }
}
