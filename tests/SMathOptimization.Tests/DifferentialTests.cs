/*
 * Each test runs worksheet text through Sheet.Run, which returns one string per "=" line in the
 * order they appear, and then checks the ODE and PDE solver functions against known values, row
 * counts and error texts. The shared sheet prefixes define the functions that the later lines
 * solve, so a test appends its own queries after them.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace SMathOptimization.Tests
{
    public class DifferentialTests
    {
        /// <summary>
        /// Defines y' = -y on 0 to 1 starting at 1, so every decay check expects exp(-t).
        /// </summary>
        private const string Decay = "f(t; y) := -y\ns := Odesolve(f; 0; 1; 1)\n";
        private const string Oscillator = "h(t; y) := mat(y[2]; -y[1]; 2; 1)\nB(ya; yb) := mat(ya[1]; yb[1] - 1; 2; 1)\n";
        /// <summary>
        /// Pdesolve here uses 20 space intervals and 10 time steps over x in 0..1 and t in 0..0.1,
        /// which gives a grid step of 0.05 in x and 0.01 in t. J is defined for the boundary-type
        /// tests.
        /// </summary>
        private const string Heat = "F(t; x; u; ux; uxx) := uxx\nI(x) := sin(3.14159265358979*x)\nJ(x) := sin(1.5707963267949*x)\nL(t) := 0\nR(t) := 0\np := Pdesolve(F; I; L; R; 0; 1; 0; 0.1; 20; 10)\n";

        /// <summary>
        /// Counts the ";" row separators plus one, so a 101-row table with 100 separators gives
        /// 101, and a scalar gives 1.
        /// </summary>
        private static int Rows(string result) { return result.Split(';').Length; }

        [Fact]
        public void OdesolveSolvesAnInitialValueProblem()
        {
            Sheet.Near(Sheet.Run(Decay + "OdesolveAt(s; 1) =")[0], Math.Exp(-1));
        }

        [Fact]
        public void OdesolveAtInterpolatesBetweenSteps()
        {
            Sheet.Near(Sheet.Run(Decay + "OdesolveAt(s; 0.505) =")[0], Math.Exp(-0.505));
        }

        [Fact]
        public void OdesolveDataGivesTheTableOfTimesAndValues()
        {
            // The first table uses the default step count and gives 101 rows spaced 0.01. The
            // second asks for 10 steps and gives 11 rows.
            string[] results = Sheet.Run(Decay + "OdesolveData(s) =\nOdesolveData(odesolve(f; 0; 1; 1; 10; 1e-10)) =");
            Assert.Equal(101, Rows(results[0]));
            Assert.StartsWith("[0, 1; 0.01, ", results[0]);
            Assert.EndsWith("; 1, 0.3678794412]", results[0]);
            Assert.Equal(11, Rows(results[1]));
        }

        [Fact]
        public void OdesolveBvpMeetsBothBoundaryConditions()
        {
            // The boundary function B requires the first component to be 0 at the start and 1 at
            // the end. mat(0; 0.5; 2; 1) is the starting guess for the initial state.
            string[] results = Sheet.Run(Oscillator + "w := OdesolveBvp(h; B; 0; mat(0; 0.5; 2; 1); 1.5707963268)\nOdesolveAt(w; 0) =\nOdesolveAt(w; 0.7853981634) =");
            Sheet.Near(results[0], 0, 1);
            Sheet.Near(results[1], Math.Sqrt(0.5), Math.Sqrt(0.5));
        }

        [Fact]
        public void PdesolveSolvesTheHeatEquation()
        {
            Assert.StartsWith("0.37346", Sheet.Run(Heat + "PdesolveAt(p; 0.5; 0.1) =")[0]);
        }

        [Fact]
        public void PdesolveAtInterpolatesInSpaceAndTime()
        {
            // The four corners and the centre of one grid cell (x 0.5..0.55, t 0.09..0.1) are
            // compared: bilinear interpolation makes the centre equal to the corner average to
            // within rounding.
            string result = Sheet.Run(Heat + "(PdesolveAt(p; 0.5; 0.09) + PdesolveAt(p; 0.55; 0.09) + PdesolveAt(p; 0.5; 0.1) + PdesolveAt(p; 0.55; 0.1))/4 - PdesolveAt(p; 0.525; 0.095) =")[0];
            Assert.True(Math.Abs(Sheet.Numbers(result)[0]) < 1e-12, result);
        }

        [Fact]
        public void PdesolveDataGivesRowsOfTimeSpaceAndValue()
        {
            string result = Sheet.Run(Heat + "PdesolveData(p) =")[0];
            // 21 space nodes times 11 time levels gives 231 rows of (t, x, value).
            Assert.Equal(231, Rows(result));
            Assert.StartsWith("[0, 0, 0; 0, 0.05, ", result);
            Assert.EndsWith("; 0.1, 1, 0]", result);
        }

        [Fact]
        public void NumolGivesTheTableDirectly()
        {
            string[] results = Sheet.Run(Heat + "Numol(F; I; L; R; 0; 1; 0; 0.1; 4; 2) =\nnumol(F; I; L; R; 0; 1; 0; 0.1; 4; 2) =");
            // With 4 intervals and 2 steps the table has 5 times 3 = 15 rows.
            Assert.Equal(15, Rows(results[0]));
            Assert.Contains("; 0, 0.5, 1; ", results[0]);
            Assert.Equal(results[0], results[1]);
        }

        [Fact]
        public void CancelInterruptsARunningSolver()
        {
            // The callback sets store.Cancel after 500 ms, which stops the 400 by 400 solve. The
            // line after it must still evaluate normally.
            string[] results = Sheet.Run(Decay + Heat + "PdesolveAt(Pdesolve(F; I; L; R; 0; 1; 0; 1; 400; 400); 0.5; 1) =\nOdesolveAt(s; 1) =",
                store => Task.Delay(500).ContinueWith(_ => store.Cancel = true));
            Assert.Equal("interrupted", results[0]);
            Sheet.Near(results[1], Math.Exp(-1));
        }

        [Fact]
        public void DirichletEndsHoldTheirValuesAndNeumannEndsTheirSlopes()
        {
            // The last two arguments choose the boundary type at each end. With 0 and 1, x = 0
            // holds L's value exactly and x = 1 is free. With 1 and 1, x = 0 is free as well.
            string[] results = Sheet.Run(Heat + "q := pdesolve(F; J; L; R; 0; 1; 0; 0.1; 20; 10; 0; 1)\nPdesolveAt(q; 1; 0.1) =\nPdesolveAt(q; 0; 0.1) =\n" +
                "PdesolveAt(Pdesolve(F; J; L; R; 0; 1; 0; 0.1; 20; 10; 1; 1); 0; 0.1) =");
            Assert.StartsWith("0.78142", results[0]);
            Assert.Equal("0", results[1]);
            Assert.True(Sheet.Numbers(results[2])[0] > 0.05, results[2]);
        }

        [Fact]
        public void UnitsCarryThroughTheSolution()
        {
            string result = Sheet.Run("v(t; y) := -y/(1*'s)\nOdesolveAt(Odesolve(v; 0*'s; 1*'m; 2*'s); 1*'s) =")[0];
            Assert.EndsWith(" 'm", result);
            Sheet.Near(result, Math.Exp(-1));
        }

        [Fact]
        public void TolIsAcceptedDownToItsDocumentedFloor()
        {
            // TOL := 5e-14 and a tolerance argument of 1e-14 sit inside the accepted range, and
            // TOL := 1 lies outside it.
            string[] results = Sheet.Run(Decay + Oscillator + "TOL := 5e-14\nOdesolveAt(s; 1) =\nOdesolveAt(OdesolveBvp(h; B; 0; mat(0; 0.5; 2; 1); 1.5707963268); 0) =\nOdesolveAt(odesolve(f; 0; 1; 1; 10; 1e-14); 1) =\nTOL := 1\nOdesolveAt(s; 1) =");
            Sheet.Near(results[0], Math.Exp(-1));
            Sheet.Near(results[1], 0, 1);
            Sheet.Near(results[2], Math.Exp(-1));
            Assert.Equal("error: Odesolve: TOL должен быть в диапазоне 1e-14…0,1.", results[3]);
        }

        [Fact]
        public void MistakesComeBackAsTheFunctionsOwnMessages()
        {
            // Each line triggers one failure: t past the solved interval, a non-solution passed to
            // OdesolveAt, the wrong solution kind passed to PdesolveAt, boundary type 2, J
            // disagreeing with R = 0 at x = 1, and a tolerance of 1.
            string[] results = Sheet.Run(Decay + Heat + "OdesolveAt(s; 2) =\nOdesolveAt(5; 1) =\nPdesolveAt(s; 0.5; 0.1) =\nPdesolve(F; I; L; R; 0; 1; 0; 0.1; 20; 10; 2; 0) =\n" +
                "Pdesolve(F; J; L; R; 0; 1; 0; 0.1; 20; 10) =\nOdesolve(f; 0; 1; 1; 10; 1) =");
            Assert.Equal(new[]
            {
                "error: OdesolveAt: Точка t вне рассчитанного интервала.",
                "error: OdesolveAt: Передайте результат Odesolve.",
                "error: PdesolveAt: Передайте результат Pdesolve.",
                "error: Pdesolve: Тип краевого условия должен быть 0 (Дирихле) или 1 (Нейман).",
                "error: Pdesolve: The initial profile disagrees with a Dirichlet boundary at the initial time.",
                "error: Odesolve: Допуск должен быть от 1e-14 до 0,1."
            }, results);
        }
    }
}
