/*
 * Solves nonlinear equations in a least-squares sense, optionally subject to inequalities that
 * count as satisfied when their values are at most zero. Without inequalities, Solve runs one
 * damped Gauss–Newton (Levenberg–Marquardt) minimization of the residual norm. With inequalities,
 * it wraps that minimization in augmented-Lagrangian rounds that update multipliers and raise the
 * penalty. Minimize builds a central-difference Jacobian, solves each damped step by Householder
 * QR in Step, and falls back to Probe's trial points when steps stall. One Problem instance
 * evaluates points, fixes the residual and inequality counts, counts iterations and keeps the best
 * sample seen, which is what the result reports.
 */
using System;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;
namespace SMathOptimization
{
    /// <summary>
    /// Immutable outcome of Solve, copied from the best sample the Problem accepted rather than
    /// from the last iterate.
    /// </summary>
    internal sealed class AlgebraicResult
    {
        internal double[] Point { get; }
        internal double ResidualNorm { get; }
        /// <summary>
        /// Largest absolute residual; this is the value compared with the tolerance when deciding
        /// exactness.
        /// </summary>
        internal double ResidualInfinityNorm { get; }
        /// <summary>
        /// Largest positive inequality value, or zero when every inequality is at most zero or none
        /// exist.
        /// </summary>
        internal double ConstraintViolation { get; }
        /// <summary>
        /// True only when the solver reported success and the best point's violation is within
        /// tolerance. A stationary point of the least-squares problem can also count, so a residual
        /// above tolerance is possible here.
        /// </summary>
        internal bool Converged { get; }
        /// <summary>
        /// Outer Levenberg–Marquardt iterations across all stages; function evaluations for
        /// differences and probes are not counted.
        /// </summary>
        internal int Iterations { get; }

        internal AlgebraicResult(double[] point, double residualNorm, double residualInfinityNorm, double constraintViolation, bool converged, int iterations)
        {
            Point = point;
            ResidualNorm = residualNorm;
            ResidualInfinityNorm = residualInfinityNorm;
            ConstraintViolation = constraintViolation;
            Converged = converged;
            Iterations = iterations;
        }
    }

    /// <summary>
    /// Fixed step factor for central differences; each coordinate's step is this times max(1, |x|).
    /// </summary>
    internal static class Algebraic
    {
        private const double DifferenceStep = 6.055454452393343e-06;

        internal static AlgebraicResult Solve(
            Func<double[], double[]> residual,
            double[] initial,
            double tolerance,
            int maxIterations,
            Func<double[], double[]> violations = null)
        {
            // The check !(tolerance > 0) also rejects NaN, which IsFinite alone would catch
            // anyway.
            if (residual == null) throw new ArgumentNullException(nameof(residual));
            if (initial == null || initial.Length == 0 || !AllFinite(initial)) throw new ArgumentException("Supply one or more finite initial values.", nameof(initial));
            if (!(tolerance > 0) || !IsFinite(tolerance)) throw new ArgumentOutOfRangeException(nameof(tolerance));
            if (maxIterations < 1) throw new ArgumentOutOfRangeException(nameof(maxIterations));

            var problem = new Problem(residual, violations, tolerance);
            // The initial array is cloned because Sample stores the point by reference and the
            // caller's array must not become part of the result.
            var sample = problem.Evaluate((double[])initial.Clone());
            if (sample == null) throw new InvalidOperationException("The residual or constraint is undefined at the initial values.");
            int residuals = sample.Residual.Length;
            if (residuals + sample.Inequality.Length == 0) throw new ArgumentException("Supply at least one residual or inequality.", nameof(residual));
            problem.Accept(sample);

            // One multiplier per inequality, all starting at zero; an empty array selects the
            // plain least-squares path.
            var multiplier = new double[sample.Inequality.Length];
            if (multiplier.Length == 0)
            {
                bool solved = Minimize(problem, ref sample, multiplier, 1, maxIterations);
                return problem.Result(solved);
            }

            double penalty = 1;
            double previousViolation = double.PositiveInfinity;
            // At most 24 augmented-Lagrangian rounds, each getting a stage budget. For
            // maxIterations = 100 a stage is min(remaining, max(8, 20)) = 20 iterations; for 10
            // the first stage gets 8 and the second gets the remaining 2.
            for (int round = 0; round < 24 && problem.Iterations < maxIterations; round++)
            {
                int stage = Math.Min(maxIterations - problem.Iterations, Math.Max(8, maxIterations / 5));
                bool stageConverged = Minimize(problem, ref sample, multiplier, penalty, stage);
                // An exact sample ends the solve immediately, before the multipliers are touched.
                if (problem.Exact(sample)) return problem.Result(true);

                double violation = 0;
                for (int i = 0; i < multiplier.Length; i++)
                {
                    // Complementarity measure: max(g, -λ/ρ) is zero only when the constraint is
                    // satisfied and its multiplier vanishes unless the constraint is active.
                    // Example: g = -0.5, λ = 0.2, ρ = 1 gives -0.2, a measure of 0.2, and the
                    // update sets λ = max(0, 0.2 - 0.5) = 0.
                    double shifted = Math.Max(sample.Inequality[i], -multiplier[i] / penalty);
                    violation = Math.Max(violation, Math.Abs(shifted));
                    multiplier[i] = Math.Max(0, multiplier[i] + penalty * sample.Inequality[i]);
                }
                if (stageConverged && sample.Violation <= tolerance && violation <= tolerance)
                    return problem.Result(true);
                // The penalty grows tenfold, capped at 1e18, unless the measure fell to a quarter
                // of the last round's. The first round never raises it, because the previous value
                // is infinity.
                if (violation > previousViolation * 0.25) penalty = Math.Min(penalty * 10, 1e18);
                previousViolation = violation;
            }
            return problem.Result(false);
        }

        /// <summary>
        /// Runs at most maxIterations damped Gauss–Newton iterations on the merit vector for fixed
        /// multipliers and penalty, updating sample through ref. It returns true when exact or
        /// stationary, or false on a non-finite norm or when the budget runs out without exactness.
        /// </summary>
        private static bool Minimize(Problem problem, ref Sample sample, double[] multiplier, double penalty, int maxIterations)
        {
            double damping = 1e-3;
            double[] merit = Merit(sample, multiplier, penalty);
            double norm = Norm(merit);
            // Stationarity threshold is tolerance/10 clamped to [1e-10, 1e-7]; for tolerance 1e-6
            // it is 1e-7.
            double stationary = Math.Max(1e-10, Math.Min(1e-7, problem.Tolerance * 0.1));

            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                if (problem.Exact(sample)) return true;
                if (!IsFinite(norm)) return false;
                // The counter lives on the shared Problem, so stages in Solve consume one common
                // budget.
                problem.Iterations++;
                double[,] jacobian = Jacobian(problem, sample, multiplier, penalty);
                var scale = new double[sample.Point.Length];
                double gradient = ScaledGradient(jacobian, merit, norm, scale);
                // Near-zero scaled gradient means no useful descent direction. A successful probe
                // restarts from the new point, and a failed one declares the point stationary.
                if (gradient <= stationary)
                {
                    var probed = Probe(problem, sample, multiplier, penalty, norm);
                    if (probed == null) return true;
                    sample = probed;
                    problem.Accept(sample);
                    merit = Merit(sample, multiplier, penalty);
                    norm = Norm(merit);
                    continue;
                }
                bool accepted = false;
                // Up to 20 tries per iteration; each rejected or undefined candidate multiplies
                // the damping by ten, shortening and turning the next step toward steepest
                // descent.
                for (int retry = 0; retry < 20; retry++)
                {
                    double[] step = Step(jacobian, scale, merit, damping);
                    double[] point = Move(sample.Point, step);
                    var candidate = point == null ? null : problem.Evaluate(point);
                    if (candidate != null)
                    {
                        double[] candidateMerit = Merit(candidate, multiplier, penalty);
                        double candidateNorm = Norm(candidateMerit);
                        // Candidates must strictly lower the merit norm, except that an exact
                        // candidate is always taken.
                        if (candidateNorm < norm || problem.Exact(candidate))
                        {
                            double predictedNorm = LinearizedNorm(jacobian, merit, step);
                            double ratio = ReductionRatio(norm, candidateNorm, predictedNorm);
                            // Damping adapts from the ratio of actual to predicted reduction:
                            // above 0.75 it shrinks threefold, below 0.25 it grows threefold,
                            // within [1e-15, 1e15].
                            if (ratio > 0.75) damping = Math.Max(1e-15, damping / 3);
                            else if (ratio < 0.25) damping = Math.Min(1e15, damping * 3);
                            sample = candidate;
                            merit = candidateMerit;
                            norm = candidateNorm;
                            problem.Accept(sample);
                            accepted = true;
                            break;
                        }
                    }
                    damping = Math.Min(1e15, damping * 10);
                }
                if (!accepted)
                {
                    var probed = Probe(problem, sample, multiplier, penalty, norm);
                    // After all retries fail and probing finds nothing, success is judged against
                    // the looser threshold √stationary.
                    if (probed == null) return gradient <= Math.Sqrt(stationary);
                    sample = probed;
                    problem.Accept(sample);
                    merit = Merit(sample, multiplier, penalty);
                    norm = Norm(merit);
                    // Damping is reset after a probe jump, since the earlier value reflected the
                    // old neighbourhood.
                    damping = 1e-3;
                }
            }
            return problem.Exact(sample);
        }

        /// <summary>
        /// Looks for a point whose merit norm beats the given norm by a relative 1e-9. It returns
        /// the best such sample, or null, and does not record it in the Problem; callers do that.
        /// </summary>
        private static Sample Probe(Problem problem, Sample sample, double[] multiplier, double penalty, double norm)
        {
            Sample best = null;
            double bestNorm = norm * 0.999999999;
            void TryProbe(double[] point)
            {
                var candidate = problem.Evaluate(point);
                if (candidate == null) return;
                double candidateNorm = Norm(Merit(candidate, multiplier, penalty));
                if (!(candidateNorm < bestNorm)) return;
                best = candidate;
                bestNorm = candidateNorm;
            }
            // A zero norm cannot be beaten, so there is nothing to probe.
            if (!(bestNorm > 0)) return null;
            var spacing = new double[sample.Point.Length];
            for (int i = 0; i < sample.Point.Length; i++)
            {
                // Each coordinate is moved by ±1% of max(1, |x|), giving 2n trials, all evaluated
                // so the best one wins.
                spacing[i] = 1e-2 * Math.Max(1, Math.Abs(sample.Point[i]));
                for (int direction = -1; direction <= 1; direction += 2)
                {
                    var point = (double[])sample.Point.Clone();
                    point[i] += direction * spacing[i];
                    TryProbe(point);
                }
            }
            // Only when no coordinate move helps and there are two or more variables are four
            // diagonal moves tried.
            if (best == null && spacing.Length > 1)
                for (int pattern = 0; pattern < 4; pattern++)
                {
                    var point = (double[])sample.Point.Clone();
                    int firstDirection = pattern % 2 == 0 ? 1 : -1;
                    for (int i = 0; i < spacing.Length; i++)
                    {
                        // Patterns 0 and 1 move every coordinate +1 or -1. Patterns 2 and 3
                        // alternate signs by index, starting with +1 and -1 respectively.
                        int direction = pattern < 2 || i % 2 == 0 ? firstDirection : -firstDirection;
                        point[i] += direction * spacing[i];
                    }
                    TryProbe(point);
                }
            return best;
        }

        /// <summary>
        /// Builds the vector whose squared norm is ||F||² + ρ·Σ max(0, g + λ/ρ)². Without
        /// inequalities the residual array itself is returned, not a copy.
        /// </summary>
        private static double[] Merit(Sample sample, double[] multiplier, double penalty)
        {
            if (multiplier.Length == 0) return sample.Residual;
            int residuals = sample.Residual.Length;
            double root = Math.Sqrt(penalty);
            var merit = new double[residuals + multiplier.Length];
            Array.Copy(sample.Residual, merit, residuals);
            for (int i = 0; i < multiplier.Length; i++)
                merit[residuals + i] = root * Math.Max(0, sample.Inequality[i] + multiplier[i] / penalty);
            return merit;
        }

        /// <summary>
        /// Central-difference Jacobian of the merit vector, one column per variable, with two
        /// evaluations per column.
        /// </summary>
        private static double[,] Jacobian(Problem problem, Sample sample, double[] multiplier, double penalty)
        {
            int dimensions = sample.Point.Length, residuals = sample.Residual.Length;
            var result = new double[residuals + sample.Inequality.Length, dimensions];
            double root = Math.Sqrt(penalty);
            for (int i = 0; i < dimensions; i++)
            {
                var right = (double[])sample.Point.Clone();
                var left = (double[])sample.Point.Clone();
                double step = DifferenceStep * Math.Max(1, Math.Abs(sample.Point[i]));
                right[i] += step;
                left[i] -= step;
                var plus = problem.Evaluate(right);
                var minus = problem.Evaluate(left);
                // If both neighbours are undefined the column stays zero. If one is undefined, the
                // sample itself replaces it, giving a one-sided difference.
                if (plus == null && minus == null) continue;
                plus = plus ?? sample;
                minus = minus ?? sample;
                for (int j = 0; j < residuals; j++)
                    result[j, i] = Difference(plus.Residual[j], minus.Residual[j], plus.Point[i], minus.Point[i]);
                for (int j = 0; j < sample.Inequality.Length; j++)
                {
                    // Rows of inequalities whose shifted value is clamped at zero keep a zero
                    // derivative, matching the max in Merit.
                    if (sample.Inequality[j] + multiplier[j] / penalty <= 0) continue;
                    result[residuals + j, i] = root * Difference(plus.Inequality[j], minus.Inequality[j], plus.Point[i], minus.Point[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Divided difference; if plus - minus overflows, each term is divided first so a finite
        /// slope can still result.
        /// </summary>
        private static double Difference(double plus, double minus, double right, double left)
        {
            double width = right - left;
            return !IsFinite(plus - minus) ? plus / width - minus / width : (plus - minus) / width;
        }

        /// <summary>
        /// For each column, computes the cosine between it and the merit vector, |(Jᵀ F)_col| /
        /// (||col||·||F||), and returns the largest. It fills columnScale with column norms, using
        /// 1 for zero columns, for reuse by Step.
        /// </summary>
        private static double ScaledGradient(double[,] jacobian, double[] merit, double norm, double[] columnScale)
        {
            double gradient = 0;
            for (int column = 0; column < columnScale.Length; column++)
            {
                double scale = 0;
                for (int row = 0; row < merit.Length; row++) scale = Hypot(scale, jacobian[row, column]);
                columnScale[column] = scale > 0 ? scale : 1;
                double directional = 0;
                for (int row = 0; row < merit.Length; row++) directional += jacobian[row, column] / columnScale[column] * (merit[row] / norm);
                gradient = Math.Max(gradient, Math.Abs(directional));
            }
            return gradient;
        }

        private static double[] Step(double[,] jacobian, double[] columnScale, double[] merit, double damping)
        {
            // Levenberg–Marquardt step: minimize ||J s + F||^2 + damping * ||s||^2 after column equilibration.
            // The augmented matrix is solved by orthogonal triangularization, avoiding the squared conditioning
            // of the normal equations when scales span sixteen decades.
            int rows = merit.Length, columns = columnScale.Length;
            // Augmented system: the top rows hold the column-scaled Jacobian, and the bottom
            // square holds √damping on the diagonal, which keeps R nonsingular whenever damping is
            // positive.
            var matrix = new double[rows + columns, columns];
            var right = new double[rows + columns];
            // The right side is scaled by max(1, largest merit entry) and the factor is restored
            // at the end, so huge residuals do not overflow inside the reflections.
            double rightScale = Math.Max(1, InfinityNorm(merit));
            for (int row = 0; row < rows; row++)
            {
                right[row] = -merit[row] / rightScale;
                for (int column = 0; column < columns; column++) matrix[row, column] = jacobian[row, column] / columnScale[column];
            }
            for (int column = 0; column < columns; column++)
                matrix[rows + column, column] = Math.Sqrt(damping);

            var reflectorVector = new double[rows + columns];
            for (int column = 0; column < columns; column++)
            {
                double norm = 0;
                for (int row = column; row < reflectorVector.Length; row++)
                {
                    reflectorVector[row] = matrix[row, column];
                    norm = Hypot(norm, reflectorVector[row]);
                }
                // The pivot takes the opposite sign of the leading entry, so
                // reflectorVector[column] - pivot adds magnitudes instead of cancelling.
                double pivot = reflectorVector[column] >= 0 ? -norm : norm;
                reflectorVector[column] -= pivot;
                // beta equals vᵀv / 2, so subtracting (v·x)/beta·v applies the reflection I -
                // 2vvᵀ/(vᵀv).
                double beta = -pivot * reflectorVector[column];
                for (int j = column + 1; j < columns; j++)
                {
                    double projection = 0;
                    for (int row = column; row < reflectorVector.Length; row++)
                        projection += reflectorVector[row] * matrix[row, j];
                    for (int row = column; row < reflectorVector.Length; row++)
                        matrix[row, j] -= projection / beta * reflectorVector[row];
                }
                double rhsProjection = 0;
                for (int row = column; row < reflectorVector.Length; row++)
                    rhsProjection += reflectorVector[row] * right[row];
                for (int row = column; row < reflectorVector.Length; row++)
                    right[row] -= rhsProjection / beta * reflectorVector[row];
                // Only the diagonal is written. Entries below it are left stale but are never read
                // by the back substitution, which uses the upper triangle only.
                matrix[column, column] = pivot;
            }

            var result = new double[columns];
            // Back substitution on R·y = Qᵀb over the first columns rows.
            for (int row = columns - 1; row >= 0; row--)
            {
                double sum = right[row];
                for (int column = row + 1; column < columns; column++) sum -= matrix[row, column] * result[column];
                result[row] = sum / matrix[row, row];
            }
            // Undoes both scalings. For one residual f = 2 with slope j = 4 and damping 1e-3, y =
            // -0.5/1.001, and the step is y·2/4·... = -f/(j(1+d)) ≈ -0.4995, close to the Newton
            // step -0.5.
            for (int column = 0; column < columns; column++) result[column] = result[column] * rightScale / columnScale[column];
            return result;
        }

        /// <summary>
        /// Norm of the linear model F + J·s, the merit norm the step was predicted to reach.
        /// </summary>
        private static double LinearizedNorm(double[,] jacobian, double[] merit, double[] step)
        {
            double norm = 0;
            for (int row = 0; row < merit.Length; row++)
            {
                double value = merit[row];
                for (int column = 0; column < step.Length; column++) value += jacobian[row, column] * step[column];
                norm = Hypot(norm, value);
            }
            return norm;
        }

        private static double ReductionRatio(double before, double after, double predicted)
        {
            // A step whose model predicts no decrease is counted as a full success (ratio 1).
            if (!(predicted < before)) return 1;
            // The squared reductions have the same denominator and, therefore, the same sign as this
            // expression.  Never subtract nearly equal squares when comparing a prediction to reality.
            var actual = after / before;
            var forecast = predicted / before;
            return (1 - actual) * (1 + actual) / ((1 - forecast) * (1 + forecast));
        }

        /// <summary>
        /// Returns null when the step changes no coordinate at working precision or yields a
        /// non-finite value, so Minimize treats the candidate as rejected.
        /// </summary>
        private static double[] Move(double[] point, double[] step)
        {
            var result = new double[point.Length];
            bool different = false;
            for (int i = 0; i < point.Length; i++)
            {
                result[i] = point[i] + step[i];
                different |= result[i] != point[i];
            }
            return different && AllFinite(result) ? result : null;
        }

        private static double Norm(double[] values)
        {
            double result = 0;
            foreach (double value in values) result = Hypot(result, value);
            return result;
        }

        private static double InfinityNorm(double[] values)
        {
            double result = 0;
            foreach (double value in values) result = Math.Max(result, Math.Abs(value));
            return result;
        }

        /// <summary>
        /// Overflow-safe √(a² + b²): Hypot(3e200, 4e200) gives 5e200 where squaring directly would
        /// overflow. Zero and non-finite maxima are returned unchanged.
        /// </summary>
        private static double Hypot(double left, double right)
        {
            double a = Math.Max(Math.Abs(left), Math.Abs(right));
            double b = Math.Min(Math.Abs(left), Math.Abs(right));
            if (a == 0 || !IsFinite(a)) return a;
            double r = b / a;
            return a * Math.Sqrt(1 + r * r);
        }

        private static bool AllFinite(double[] values)
        {
            foreach (double value in values) if (!IsFinite(value)) return false;
            return true;
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Shared state for one solve: the user functions, the fixed output counts, the iteration
        /// counter and the best sample accepted so far.
        /// </summary>
        private sealed class Problem
        {
            private readonly Func<double[], double[]> residual;
            private readonly Func<double[], double[]> inequalities;
            private int residualCount = -1;
            private int inequalityCount = -1;
            private Sample best;
            internal double Tolerance { get; }
            internal int Iterations { get; set; }

            internal Problem(Func<double[], double[]> residual, Func<double[], double[]> inequalities, double tolerance)
            {
                this.residual = residual;
                this.inequalities = inequalities;
                Tolerance = tolerance;
            }

            /// <summary>
            /// Returns null for any non-finite input or output, which every caller treats as an
            /// undefined point. Outputs are cloned so later changes to the returned arrays cannot
            /// alter a stored sample.
            /// </summary>
            internal Sample Evaluate(double[] point)
            {
                if (!AllFinite(point)) return null;
                var residuals = residual(point);
                if (residuals == null || !AllFinite(residuals)) return null;
                var inequalities = this.inequalities == null ? Array.Empty<double>() : this.inequalities(point);
                if (inequalities == null || !AllFinite(inequalities)) return null;
                // The first successful evaluation fixes both counts; any later evaluation with
                // other lengths throws, including those made for differences and probes.
                if (residualCount < 0) { residualCount = residuals.Length; inequalityCount = inequalities.Length; }
                else if (residuals.Length != residualCount || inequalities.Length != inequalityCount)
                    throw new InvalidOperationException("The number of residuals and inequalities must remain constant.");
                return new Sample(point, (double[])residuals.Clone(), (double[])inequalities.Clone());
            }

            internal bool Exact(Sample sample) => sample.ResidualInfinityNorm <= Tolerance && sample.Violation <= Tolerance;
            internal void Accept(Sample sample) { if (best == null || Better(sample, best)) best = sample; }

            /// <summary>
            /// Ranking: feasibility first, then smaller violation among infeasible samples, then
            /// exactness, then smaller residual norm.
            /// </summary>
            private bool Better(Sample candidate, Sample previous)
            {
                bool candidateFeasible = candidate.Violation <= Tolerance;
                bool previousFeasible = previous.Violation <= Tolerance;
                if (candidateFeasible != previousFeasible) return candidateFeasible;
                if (!candidateFeasible && candidate.Violation != previous.Violation) return candidate.Violation < previous.Violation;
                if (Exact(candidate) != Exact(previous)) return Exact(candidate);
                return candidate.ResidualNorm < previous.ResidualNorm;
            }

            /// <summary>
            /// Needs at least one accepted sample; Solve accepts the initial one before any other
            /// call.
            /// </summary>
            internal AlgebraicResult Result(bool converged) => new AlgebraicResult(
                best.Point,
                best.ResidualNorm,
                best.ResidualInfinityNorm,
                best.Violation,
                converged && best.Violation <= Tolerance,
                Iterations);
        }

        /// <summary>
        /// A point with its copied residual and inequality values and their derived norms.
        /// </summary>
        private sealed class Sample
        {
            internal double[] Point { get; }
            internal double[] Residual { get; }
            internal double[] Inequality { get; }
            internal double ResidualNorm { get; }
            internal double ResidualInfinityNorm { get; }
            internal double Violation { get; }

            internal Sample(double[] point, double[] residual, double[] inequality)
            {
                Point = point;
                Residual = residual;
                Inequality = inequality;
                ResidualNorm = Algebraic.Norm(residual);
                ResidualInfinityNorm = Algebraic.InfinityNorm(residual);
                // Violation starts at zero, so it is the largest positive inequality, and zero
                // when there are no inequalities.
                foreach (double value in inequality) Violation = Math.Max(Violation, value);
            }
        }
    }

    /// <summary>
    /// Pairs a residual function with a kind; only a null residual is rejected, and both are stored
    /// as given.
    /// </summary>
    internal sealed class Constraint
    {
        internal readonly ObjectiveFunction Residual;
        internal readonly ConstraintKind Kind;
        internal Constraint(ObjectiveFunction residual, ConstraintKind kind)
        {
            if (residual == null) throw new ArgumentNullException(nameof(residual));
            Residual = residual;
            Kind = kind;
        }
    }
}
