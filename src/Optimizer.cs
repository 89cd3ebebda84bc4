/*
 * Minimizes a caller-supplied objective over real vectors from an initial point, with optional
 * equality and inequality constraints, using a downhill simplex search. Unconstrained problems run
 * one simplex pass and then up to three smaller restarts. Constrained problems wrap the simplex in
 * an augmented Lagrangian loop that updates multipliers and raises the penalty until every
 * residual is within its tolerance. Problem evaluates points against one shared evaluation budget,
 * and Merit turns each Sample into the scalar cost that the simplex sorts on. SetStrictMargins
 * must run on the start sample before any Merit is built, because the Merit constructor reads
 * SmallestResidualTolerance.
 */
using System;

namespace SMathOptimization
{
    internal delegate double ObjectiveFunction(double[] point);

    internal enum ConstraintKind
    {
        Equal,
        LessOrEqual,
        GreaterOrEqual,
        Less,
        Greater
    }

    internal static class Optimizer
    {
        private const double CoordinateTolerance = 1e-9;
        private const double RelativeCoordinateTolerance = 1e-10;
        private const double RoundingTolerance = 1e-15;
        private const double ConstraintTolerance = 1e-7;
        private const double StrictMargin = 2e-7;
        private const int MaximumPenaltyIterations = 40;
        private const double MaximumPenalty = 1e12;
        /// <summary>
        /// Used only in Solve, together with Problem.OverflowedDownward, to reject results that ran
        /// off the bottom of the finite range.
        /// </summary>
        private const double DownwardOverflowLimit = -8.988465674311579e+307;
        private static readonly Constraint[] NoConstraints = new Constraint[0];
        /// <summary>
        /// Shared by every sample when there are no constraints; this is harmless because an empty
        /// array has no contents to change.
        /// </summary>
        private static readonly double[] NoResiduals = new double[0];

        internal static double[] Solve(ObjectiveFunction objective, double[] initial, Constraint[] constraints)
        {
            if (objective == null) { throw new ArgumentNullException("objective"); }
            if (initial == null || initial.Length == 0) { throw new ArgumentException("Specify at least one initial value.", "initial"); }
            foreach (double value in initial) { if (!IsFinite(value)) { throw new InvalidOperationException("Initial values must be finite real numbers."); } }
            Problem problem = new Problem(objective, constraints ?? NoConstraints, initial.Length);
            // Evaluate stores the array it is given in the Sample, so the clone keeps the returned
            // point from aliasing the caller's array.
            Sample start = problem.Evaluate((double[])initial.Clone());
            if (start == null) { throw new InvalidOperationException("The objective and constraints must be finite at the initial point."); }
            // The start was evaluated with zero margins, so this also shifts its residuals in
            // place to match later evaluations.
            problem.SetStrictMargins(start);
            Sample result = problem.Constraints.Length == 0 ? SolveUnconstrained(problem, start) : SolveConstrained(problem, start);
            // Throws only when the final value is extremely negative and some evaluation met a
            // non-finite coordinate or a negative-infinite objective.
            if (result.Value < DownwardOverflowLimit && problem.OverflowedDownward) { throw new InvalidOperationException("The objective decreased beyond the finite numeric range."); }
            return result.Point;
        }

        /// <summary>
        /// Merit has no multipliers here, so its cost is the raw objective. Restarts stop at the
        /// first one that does not improve, or once the best point moves by at most 1.6e-8 absolute
        /// or 1.6e-9 relative per axis.
        /// </summary>
        private static Sample SolveUnconstrained(Problem problem, Sample start)
        {
            Merit merit = new Merit(problem, start.Value);
            Sample best = MinimizeSimplex(merit, start, 0.1);
            for (int restart = 0; restart < 3; restart++)
            {
                Sample next = MinimizeSimplex(merit, best, 0.01);
                if (next.Value >= best.Value) { break; }
                bool sameLocation = SameLocation(best.Point, next.Point, 1.6e-8, 1.6e-9);
                best = next;
                if (sameLocation) { break; }
            }
            return best;
        }

        /// <summary>
        /// Each pass restarts the simplex from the previous best point. A violation of at most 1.0
        /// means each residual is within its tolerance. On the first pass previousViolation is
        /// infinite, so the penalty cannot grow until the second pass. For example, previous 3 and
        /// current 4 gives 4 &gt; 1.5, so the penalty goes from 10 to 100. The evaluation budget
        /// covers all passes, so Evaluate may throw before 40 passes.
        /// </summary>
        private static Sample SolveConstrained(Problem problem, Sample start)
        {
            Merit merit = new Merit(problem, start.Value);
            Sample best = start;
            double previousViolation = double.PositiveInfinity;
            for (int iteration = 0; iteration < MaximumPenaltyIterations; iteration++)
            {
                best = MinimizeSimplex(merit, best, iteration == 0 ? 0.1 : 0.01);
                double violation = merit.UpdateMultipliers(best);
                if (violation <= 1.0) { return best; }
                if (violation > 0.5 * previousViolation) { merit.Penalty = Math.Min(MaximumPenalty, 10.0 * merit.Penalty); }
                previousViolation = violation;
            }
            throw new InvalidOperationException("Optimization did not converge to a point satisfying the constraints.");
        }

        /// <summary>
        /// Builds n+1 vertices: the start plus one offset along each axis. Each round sorts by
        /// cost, reflects the worst vertex through the centroid of the rest, then expands, accepts,
        /// contracts, or shrinks everything toward the best. There is no iteration cap; the loop
        /// ends through HasConverged or when Evaluate exhausts its budget.
        /// </summary>
        private static Sample MinimizeSimplex(Merit merit, Sample start, double radius)
        {
            int dimension = start.Point.Length;
            Vertex[] simplex = new Vertex[dimension + 1];
            // Reuses the start sample's cost instead of evaluating the point again.
            simplex[0] = new Vertex(start.Point, start, merit.Value(start));
            for (int axis = 0; axis < dimension; axis++) { simplex[axis + 1] = CreateVertex(merit, start.Point, axis, radius); }
            Vertex best;
            while (true)
            {
                // Vertices that failed to evaluate have infinite cost and sort last.
                Array.Sort(simplex);
                best = simplex[0];
                Vertex worst = simplex[dimension];
                if (HasConverged(simplex, merit)) { break; }
                double[] center = Centroid(simplex);
                Vertex reflection = Trial(merit, center, worst.Point, -1.0);
                if (reflection.Cost < best.Cost)
                {
                    // With the centroid at 0 and the worst vertex at 1, the factors give these
                    // points: -1 reflects to -1, -2 expands to -2, -0.5 contracts outside to -0.5,
                    // and 0.5 contracts inside to 0.5.
                    Vertex expansion = Trial(merit, center, worst.Point, -2.0);
                    simplex[dimension] = expansion.Cost < reflection.Cost ? expansion : reflection;
                }
                else if (reflection.Cost < simplex[dimension - 1].Cost) { simplex[dimension] = reflection; }
                else
                {
                    bool reflectionBetter = reflection.Cost < worst.Cost;
                    Vertex contraction = Trial(merit, center, worst.Point, reflectionBetter ? -0.5 : 0.5);
                    if (reflectionBetter ? contraction.Cost <= reflection.Cost : contraction.Cost < worst.Cost) { simplex[dimension] = contraction; }
                    else { for (int h = 1; h < simplex.Length; h++) { simplex[h] = Trial(merit, best.Point, simplex[h].Point, 0.5); } }
                }
            }
            return best.Sample;
        }

        /// <summary>
        /// The first step is radius times max(1, |x|); for example, radius 0.1 at x = 50 gives 5.
        /// Each attempt tries +step and then -step, dividing the step by 5 until one point
        /// evaluates. If none does, it returns the last failed vertex, whose cost is infinite.
        /// </summary>
        private static Vertex CreateVertex(Merit merit, double[] point, int axis, double radius)
        {
            double step = radius * Math.Max(1.0, Math.Abs(point[axis]));
            Vertex fallback = null;
            for (int attempt = 0; attempt < 24; attempt++)
            {
                double[] candidate = (double[])point.Clone();
                candidate[axis] += step;
                Vertex forward = merit.At(candidate);
                if (forward.Sample != null) { return forward; }
                candidate = (double[])point.Clone();
                candidate[axis] -= step;
                fallback = merit.At(candidate);
                if (fallback.Sample != null) { return fallback; }
                // Stops once the step reaches the coordinate tolerance scaled the same way as the
                // first step.
                if (step <= CoordinateTolerance * Math.Max(1.0, Math.Abs(point[axis]))) { break; }
                step *= 0.2;
            }
            return fallback;
        }

        /// <summary>
        /// Computes center + factor·(point − center) per axis. If that overflows, for example on a
        /// huge difference, it uses the algebraically equal (1 − factor)·center + factor·point.
        /// </summary>
        private static Vertex Trial(Merit merit, double[] center, double[] point, double factor)
        {
            double[] candidate = new double[center.Length];
            for (int i = 0; i < candidate.Length; i++)
            {
                candidate[i] = center[i] + factor * (point[i] - center[i]);
                if (!IsFinite(candidate[i])) { candidate[i] = (1.0 - factor) * center[i] + factor * point[i]; }
            }
            return merit.At(candidate);
        }

        /// <summary>
        /// Averages the first n vertices, which after sorting are all but the worst. Each term is
        /// divided before it is summed so the total cannot overflow.
        /// </summary>
        private static double[] Centroid(Vertex[] simplex)
        {
            int dimension = simplex.Length - 1;
            double[] result = new double[dimension];
            for (int vertex = 0; vertex < dimension; vertex++)
            { for (int axis = 0; axis < dimension; axis++) { result[axis] += simplex[vertex].Point[axis] / dimension; } }
            return result;
        }

        /// <summary>
        /// Throws when even the best vertex has infinite cost. Otherwise convergence holds only
        /// when every vertex lies within tolerance of the best on every axis.
        /// </summary>
        private static bool HasConverged(Vertex[] simplex, Merit merit)
        {
            Vertex best = simplex[0];
            if (double.IsPositiveInfinity(best.Cost)) { throw new InvalidOperationException("Optimization could not evaluate a finite point."); }
            for (int vertex = 1; vertex < simplex.Length; vertex++)
            {
                if (!SameLocation(best.Point, simplex[vertex].Point, merit.AbsoluteCoordinateTolerance, merit.RelativeCoordinateTolerance)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// The per-axis limit is max(absolute, relative·|first|). For example, first = 1000 with
        /// tolerances 1e-9 and 1e-10 allows a difference of 1e-7.
        /// </summary>
        private static bool SameLocation(double[] first, double[] second, double absolute, double relative)
        {
            for (int axis = 0; axis < first.Length; axis++)
            { if (Math.Abs(first[axis] - second[axis]) > Math.Max(absolute, relative * Math.Abs(first[axis]))) { return false; } }
            return true;
        }

        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        private sealed class Problem
        {
            private readonly ObjectiveFunction objective;
            private readonly double[] strictMargins;
            private int evaluationsLeft;
            internal readonly Constraint[] Constraints;
            internal bool OverflowedDownward;
            internal double SmallestResidualTolerance = ConstraintTolerance;

            internal Problem(ObjectiveFunction objective, Constraint[] constraints, int dimension)
            {
                this.objective = objective;
                this.Constraints = constraints;
                strictMargins = new double[constraints.Length];
                // The budget is 2500 evaluations per dimension, clamped to the range 12000 to
                // 100000. Three dimensions give 12000, 10 give 25000, and 50 give 100000. The long
                // keeps the product from overflowing.
                evaluationsLeft = (int)Math.Max(12000, Math.Min(100000, 2500L * dimension));
            }

            /// <summary>
            /// A strict constraint needs slack below zero. A strictly satisfied start gets half its
            /// distance as margin, capped at StrictMargin and at least double.Epsilon, so it stays
            /// satisfied after the shift. For example, a residual of -1e-7 gives a margin of 5e-8,
            /// and -1 gives 2e-7.
            /// </summary>
            internal void SetStrictMargins(Sample initial)
            {
                for (int index = 0; index < Constraints.Length; index++)
                {
                    if (Constraints[index].Kind == ConstraintKind.Greater || Constraints[index].Kind == ConstraintKind.Less)
                    {
                        double residual = initial.Residuals[index];
                        double margin = residual < 0.0 ? Math.Max(double.Epsilon, Math.Min(StrictMargin, -0.5 * residual)) : StrictMargin;
                        strictMargins[index] = margin;
                        initial.Residuals[index] += margin;
                        SmallestResidualTolerance = Math.Min(SmallestResidualTolerance, ResidualTolerance(index));
                    }
                }
            }

            /// <summary>
            /// Accepting a shifted residual up to half the margin keeps the raw residual at or
            /// below minus half the margin, which is strictly negative.
            /// </summary>
            internal double ResidualTolerance(int index) { return strictMargins[index] > 0.0 ? Math.Max(double.Epsilon, 0.5 * strictMargins[index]) : ConstraintTolerance; }
            /// <summary>
            /// A shifted residual of at least the margin means the raw residual is at least zero,
            /// so the strict inequality fails.
            /// </summary>
            internal bool ViolatesStrictConstraint(int index, double residual) { return strictMargins[index] > 0.0 && residual >= strictMargins[index]; }

            internal Sample Evaluate(double[] point)
            {
                // The budget is consumed before any checks, so rejected points also count.
                if (--evaluationsLeft < 0) { throw new InvalidOperationException("Optimization reached the evaluation limit before it converged."); }
                foreach (double axis in point) { if (!IsFinite(axis)) { OverflowedDownward = true; return null; } }
                double value = objective(point);
                if (!IsFinite(value)) { OverflowedDownward |= double.IsNegativeInfinity(value); return null; }
                double[] residuals = Constraints.Length == 0 ? NoResiduals : new double[Constraints.Length];
                for (int index = 0; index < residuals.Length; index++)
                {
                    Constraint constraint = Constraints[index];
                    double residual = constraint.Residual(point);
                    if (!IsFinite(residual)) { return null; }
                    // After the flip, a positive residual means the constraint is violated, for
                    // every kind.
                    if (constraint.Kind == ConstraintKind.Greater || constraint.Kind == ConstraintKind.GreaterOrEqual) { residual = -residual; }
                    residuals[index] = residual + strictMargins[index];
                }
                return new Sample(point, value, residuals);
            }
        }

        /// <summary>
        /// Holds the augmented Lagrangian state: the multipliers, plus a Penalty that the solve
        /// loop raises.
        /// </summary>
        private sealed class Merit
        {
            private readonly Problem problem;
            private readonly double objectiveScale;
            private readonly double[] multipliers;
            internal double Penalty = 10.0;
            internal readonly double AbsoluteCoordinateTolerance;
            internal readonly double RelativeCoordinateTolerance;

            internal Merit(Problem problem, double objectiveOrigin)
            {
                this.problem = problem;
                // For example, a starting objective of -500 gives a scale of 500, and 0.3 gives 1.
                this.objectiveScale = Math.Max(1.0, Math.Abs(objectiveOrigin));
                multipliers = new double[problem.Constraints.Length];
                // Keeps the simplex resolution at no more than a quarter of the tightest residual
                // tolerance, so tiny strict margins can still be resolved.
                AbsoluteCoordinateTolerance = Math.Max(double.Epsilon, Math.Min(CoordinateTolerance, problem.SmallestResidualTolerance / 4.0));
                RelativeCoordinateTolerance = multipliers.Length == 0 ? Optimizer.RelativeCoordinateTolerance : RoundingTolerance;
            }
            internal Vertex At(double[] point) { Sample sample = problem.Evaluate(point); return new Vertex(point, sample, sample == null ? double.PositiveInfinity : Value(sample)); }

            /// <summary>
            /// Computes objective/scale plus ½·P·(r + λ/P)² for each constraint. Inequality terms
            /// are clipped at zero, so a satisfied inequality with a zero multiplier adds nothing.
            /// </summary>
            internal double Value(Sample sample)
            {
                if (multipliers.Length == 0) { return sample.Value; }
                double result = sample.Value / objectiveScale;
                for (int index = 0; index < multipliers.Length; index++)
                {
                    double violation = sample.Residuals[index] + multipliers[index] / Penalty;
                    if (problem.Constraints[index].Kind != ConstraintKind.Equal) { violation = Math.Max(0.0, violation); }
                    result += 0.5 * Penalty * violation * violation;
                }
                return IsFinite(result) ? result : double.PositiveInfinity;
            }

            /// <summary>
            /// Returns the largest |residual|/tolerance over all constraints, and at least 2 if any
            /// strict constraint is violated. Clipping inequality residuals at −λ/P keeps their
            /// multipliers non-negative. For example, λ = 0, P = 10 and r = −0.3 leaves λ at 0.
            /// </summary>
            internal double UpdateMultipliers(Sample sample)
            {
                double maximum = 0.0;
                for (int index = 0; index < multipliers.Length; index++)
                {
                    double residual = sample.Residuals[index];
                    if (problem.ViolatesStrictConstraint(index, residual)) { maximum = Math.Max(maximum, 2.0); }
                    if (problem.Constraints[index].Kind != ConstraintKind.Equal) { residual = Math.Max(residual, -multipliers[index] / Penalty); }
                    maximum = Math.Max(maximum, Math.Abs(residual) / problem.ResidualTolerance(index));
                    multipliers[index] += Penalty * residual;
                }
                return maximum;
            }
        }

        /// <summary>
        /// Residuals holds the sign-adjusted values shifted by the strict margins, and
        /// SetStrictMargins changes its contents in place.
        /// </summary>
        private sealed class Sample
        {
            internal Sample(double[] point, double value, double[] residuals) { Point = point; Value = value; Residuals = residuals; }
            internal readonly double[] Point;
            internal readonly double Value;
            internal readonly double[] Residuals;
        }

        /// <summary>
        /// A null Sample marks a point that failed to evaluate; its Cost is positive infinity.
        /// </summary>
        private sealed class Vertex : IComparable<Vertex>
        {
            internal Vertex(double[] point, Sample sample, double cost) { Point = point; Sample = sample; Cost = cost; }
            internal readonly double[] Point;
            internal readonly Sample Sample;
            internal readonly double Cost;
            public int CompareTo(Vertex other) { return Cost.CompareTo(other.Cost); }
        }
    }
}
