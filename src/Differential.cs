/*
 * Solves ordinary differential equations from an initial state, boundary-value problems by
 * shooting, and one-dimensional PDE systems by the method of lines, all through one adaptive
 * seven-stage embedded Runge–Kutta integrator. Integrate walks a fixed output grid and takes as
 * many error-controlled substeps as each grid interval needs, landing exactly on every grid time
 * and reusing the end derivative as the next start derivative. SolveOdeBvp calls Integrate inside
 * Algebraic.Solve to adjust the initial state, and SolvePde turns spatial finite differences into
 * a right-hand side for Integrate. Trajectory and PdeSolution hold the sampled results and
 * interpolate between samples. The optional check callback runs repeatedly inside long loops, so
 * any exception it throws ends the computation.
 */
using System;
using System.Collections.Generic;

namespace SMathOptimization
{
    internal static class Differential
    {
        /// <summary>
        /// Fraction of the current step at which each stage's derivative is evaluated. Entries
        /// equal to 1 are replaced by the exact end time, so the last stage's time matches the next
        /// step's start bit for bit.
        /// </summary>
        private static readonly double[] StageTimes = { 0, 0.2, 0.3, 0.8, 8.0 / 9.0, 1, 1 };
        /// <summary>
        /// Row i holds the weights of stages 0..i-1 for stage i. The last row gives the end state,
        /// so after a full pass trial is the candidate state at the step's end and stage[6] is the
        /// derivative there.
        /// </summary>
        private static readonly double[][] Stages =
        {
            new double[0],
            new[] { 0.2 },
            new[] { 0.075, 0.225 },
            new[] { 44.0 / 45.0, -56.0 / 15.0, 32.0 / 9.0 },
            new[] { 19372.0 / 6561.0, -25360.0 / 2187.0, 64448.0 / 6561.0, -212.0 / 729.0 },
            new[] { 9017.0 / 3168.0, -355.0 / 33.0, 46732.0 / 5247.0, 49.0 / 176.0, -5103.0 / 18656.0 },
            new[] { 35.0 / 384.0, 0, 500.0 / 1113.0, 125.0 / 192.0, -2187.0 / 6784.0, 11.0 / 84.0 }
        };

        /// <summary>
        /// LocalError combines the seven stage derivatives with these weights and multiplies by the
        /// step to estimate each component's local error. The last weight applies to the derivative
        /// at the candidate end state, so all six new stages must be formed before a step can be
        /// judged.
        /// </summary>
        private static readonly double[] ErrorWeights =
        {
            0.00123263888888888889, 0, -0.00425277029050613940,
            71.0 / 1920.0, -17253.0 / 339200.0, 0.04190476190476190476, -0.025
        };
        /// <summary>
        /// DenseStep combines the seven stage derivatives with these weights, scaled by the step,
        /// into the one interpolation coefficient that vanishes in value and slope at both step
        /// ends.
        /// </summary>
        private static readonly double[] DenseWeights =
        {
            -1.12701756538628353880, 0, 2.67542448435159799700,
            -5.68552696158850396400, 3.52193236792079119200,
            -1.76728125707574551100, 2.38246893177814410300
        };
        /// <summary>
        /// Counts accepted and rejected step attempts over a whole integration. It also caps the
        /// number of output steps that RequireInterval accepts.
        /// </summary>
        private const int MaxAttempts = 200000;
        /// <summary>
        /// Caps stored doubles, meaning grid points times state size. For a PDE that is nodes times
        /// components times output times.
        /// </summary>
        private const long MaxSamples = 2000000;
        /// <summary>
        /// Caps dense-output storage, which costs five doubles per component per accepted step.
        /// </summary>
        private const long MaxDenseCoefficients = 8000000;

        /// <summary>
        /// Integrates on an output grid of steps equal intervals and keeps derivatives and dense
        /// steps, so the returned Trajectory can be evaluated between grid points. All argument
        /// checks happen in Integrate.
        /// </summary>
        internal static Trajectory SolveOde(Func<double, double[], double[]> rhs,
            double t0, double[] initial, double t1, int steps, double tolerance,
            Action check)
        {
            return Integrate(rhs, t0, initial, t1, steps, tolerance, check, saveDense: true);
        }

        internal static Trajectory SolveOdeBvp(Func<double, double[], double[]> rhs,
            Func<double[], double[], double[]> boundary, double t0, double[] initialGuess,
            double t1, int steps, double tolerance, Action check)
        {
            if (boundary == null) throw new ArgumentNullException("boundary");
            if (initialGuess == null || initialGuess.Length == 0)
                throw new ArgumentException("Supply an initial guess for each state component.");
            RequireTolerance(tolerance);
            // The interval is validated before any shooting iteration, although the inner
            // integrations use a single output step.
            RequireInterval(t0, t1, steps, "Time");
            // The inner integrations run 100 times tighter than the shooting tolerance, floored to
            // the minimum RequireTolerance accepts. For example, 1e-6 gives 1e-8, and 1e-12 gives
            // 1e-14.
            double odeTolerance = Math.Max(1e-14, tolerance * 0.01);
            // Each residual evaluation integrates from t0 to t1 with one output interval and no
            // dense output, so Values[0] and Values[1] are exactly the start and end states passed
            // to the boundary function.
            var shooting = Algebraic.Solve(guess =>
            {
                check?.Invoke();
                Trajectory trajectory = Integrate(rhs, t0, guess, t1, 1, odeTolerance, check, false);
                double[] residual = boundary(trajectory.Values[0], trajectory.Values[1]);
                // Only the length is checked here. Finiteness is enforced once, on the residual of
                // the final trajectory.
                RequireSize(residual, initialGuess.Length, "Boundary residual");
                return residual;
            }, initialGuess, tolerance, 80, null);
            if (shooting.ResidualInfinityNorm > tolerance) {
                throw new InvalidOperationException("Shooting did not satisfy the boundary conditions within the requested tolerance.");
            }
            // The final run uses the requested grid, and substeps are clipped at grid times, so
            // its step sequence and end state can differ slightly from the shooting runs. That is
            // why the boundary residual is evaluated again below.
            Trajectory result = SolveOde(rhs, t0, shooting.Point, t1, steps, odeTolerance, check);
            double[] final = boundary(result.Values[0], result.Values[result.Values.Length - 1]);
            RequireVector(final, initialGuess.Length, "Boundary residual");
            // Each residual component must be within tolerance in absolute terms: with a tolerance
            // of 1e-6, a residual of 2e-6 in any component throws.
            foreach (double value in final) {
                if (Math.Abs(value) > tolerance) {
                    throw new InvalidOperationException("The computed trajectory misses a boundary condition. Refine the initial guess or adjust the tolerance.");
                }
            }
            return result;
        }

        /// <summary>
        /// Core integrator. For each output interval it repeatedly proposes a substep, forms stages
        /// 1 to 6 from the stored start derivative, and accepts when the scaled error estimate is
        /// at most 1. Accepted substeps become the new start, and the proposal is rescaled either
        /// way. When saveDense is true it also records start derivatives at grid times and one
        /// DenseStep per accepted substep.
        /// </summary>
        private static Trajectory Integrate(Func<double, double[], double[]> rhs,
            double t0, double[] initial, double t1, int steps, double tolerance,
            Action check, bool saveDense)
        {
            if (rhs == null) throw new ArgumentNullException("rhs");
            if (initial == null || initial.Length == 0)
                throw new ArgumentException("The initial state must contain at least one component.");
            RequireTolerance(tolerance);
            double[] times = Grid(t0, t1, steps, "Time");
            int dimension = initial.Length;
            // The product is taken in long so that a large grid times a large state cannot
            // overflow int before the comparison.
            if ((long)times.Length * dimension > MaxSamples)
                throw new ArgumentException("The requested time grid and state vector are too large.");
            RequireVector(initial, dimension, "Initial state");

            double[][] values = new double[times.Length][];
            double[][] derivatives = saveDense ? new double[times.Length][] : null;
            List<DenseStep> dense = saveDense ? new List<DenseStep>() : null;
            // stage[0] always holds the derivative at the current start, and stage[6] holds the
            // derivative at the candidate end after a full pass.
            double[][] stage = new double[7][];
            for (int i = 0; i < stage.Length; i++) stage[i] = new double[dimension];
            double[] trial = new double[dimension];
            // The state is cloned because y and trial trade buffers after every accepted step, and
            // the caller's array must stay untouched.
            double[] y = (double[])initial.Clone();
            values[0] = (double[])y.Clone();
            if (check != null) check();
            // Only the initial derivative must be finite. A non-finite derivative at a later stage
            // rejects the step instead of throwing.
            if (!ReadDerivative(rhs, t0, y, stage[0]))
                throw new ArgumentException("The right-hand side must be finite at the initial state.");
            if (derivatives != null) derivatives[0] = (double[])stage[0].Clone();

            double t = t0;
            // The first proposal is one output interval, for example 0.1 for t0 = 0, t1 = 1 and
            // steps = 10. Afterwards the adapted size carries over from one grid interval to the
            // next.
            double requested = Math.Abs(times[1] - times[0]);
            double direction = t1 > t0 ? 1 : -1;
            // Attempts are never reset between grid intervals, so the limit bounds the whole
            // integration.
            int attempts = 0;
            for (int step = 1; step < times.Length; step++) {
                double target = times[step];
                // Exact comparison terminates because an accepted step that reaches the target
                // sets t to the target itself.
                while (t != target) {
                    if (check != null) check();
                    if (++attempts > MaxAttempts)
                        throw new InvalidOperationException("Integration exceeded its step limit. The problem may be stiff or singular.");
                    double span = Math.Abs(target - t);
                    // If the proposal covers the remaining span, the step lands exactly on the
                    // target. Otherwise it advances by the proposal in the integration direction.
                    double next = requested >= span ? target : t + direction * requested;
                    // Guards against rounding in t plus the signed proposal overshooting the
                    // target even when the proposal is shorter than the span.
                    if ((next - target) * direction > 0) next = target;
                    // Triggers when the proposal is so small relative to t that adding it leaves t
                    // unchanged.
                    if (next == t) throw new InvalidOperationException("The integration step is below the resolution of the time variable.");
                    double signed = next - t;
                    bool finite = true;
                    // The loop stops at the first non-finite stage argument or derivative. The
                    // error then becomes infinite, and the step is rejected with the strongest
                    // shrink factor.
                    for (int i = 1; i < stage.Length && finite; i++) {
                        double[] row = Stages[i];
                        finite = FormStage(y, signed, stage, row, trial) &&
                            ReadDerivative(rhs, StageTimes[i] == 1 ? next : t + StageTimes[i] * signed, trial, stage[i]);
                    }
                    double error = finite ? LocalError(y, trial, signed, stage, tolerance) : double.PositiveInfinity;
                    if (error <= 1) {
                        if (dense != null) {
                            if (((long)dense.Count + 1) * dimension * DenseStep.CoefficientsPerComponent > MaxDenseCoefficients)
                                throw new InvalidOperationException("The continuous ODE solution exceeded its storage limit.");
                            // DenseStep reads y, trial and the stages in its constructor, before
                            // the swaps below reuse those buffers.
                            dense.Add(new DenseStep(t, next, y, trial, stage));
                        }
                        // The integrator avoids recomputing the derivative that
                        // already has the same argument as the next start.
                        double[] swap = y; y = trial; trial = swap;
                        swap = stage[0]; stage[0] = stage[6]; stage[6] = swap;
                        t = next;
                        // Growth is 0.9 times error to the power -0.2, capped at 5. Error 0.01
                        // gives about 2.26, error 1 gives 0.9, and error 0 uses the cap directly
                        // to avoid an infinite power.
                        double factor = error == 0 ? 5 : Math.Min(5, Math.Max(0.2, 0.9 * Math.Pow(error, -0.2)));
                        requested = Math.Abs(signed) * factor;
                    } else {
                        // Shrink is 0.9 times error to the power -0.2, floored at 0.1. Error 32
                        // gives 0.45, and an infinite error gives a zero power, so the floor of
                        // 0.1 applies.
                        double factor = Math.Max(0.1, 0.9 * Math.Pow(error, -0.2));
                        requested = Math.Abs(signed) * factor;
                        // The negated comparison also catches a NaN request as well as underflow
                        // to zero.
                        if (!(requested > 0)) throw new InvalidOperationException("Unable to take a finite integration step near time " + t + ".");
                    }
                }
                // A copy is stored because y is reused by later steps. After the swap, stage[0] is
                // the derivative at this grid time.
                values[step] = (double[])y.Clone();
                if (derivatives != null) derivatives[step] = (double[])stage[0].Clone();
            }
            return new Trajectory(times, values, derivatives, dense);
        }

        // Boundary types are selected independently for each component.
        internal static PdeSolution SolvePde(
            Func<double, double, double[], double[], double[], double[]> rhs,
            Func<double, double[]> initial, Func<double, double[]> left,
            Func<double, double[]> right, bool[] leftNeumann, bool[] rightNeumann,
            double x0, double x1, int spaceSteps, double t0, double t1,
            int timeSteps, double tolerance, Action check)
        {
            // Method of lines: the state is flattened node by node, component i of node n sitting
            // at index n * components + i. Interior nodes use central differences, and end nodes
            // use one-sided second-order formulas. Dirichlet components at the ends are held still
            // during integration and overwritten with boundary data whenever the state is read.
            // rhs receives time, position, value, first and second derivative arrays and returns
            // one rate per component.
            if (rhs == null || initial == null || left == null || right == null)
                throw new ArgumentException("The PDE needs an equation, an initial profile and two boundary callbacks.");
            if (leftNeumann == null || rightNeumann == null || leftNeumann.Length == 0 ||
                leftNeumann.Length != rightNeumann.Length)
                throw new ArgumentException("A boundary type is required at each end for every component.");
            // At least three steps give four nodes, which the Dirichlet end stencil needs because
            // it reads three neighbours inward.
            if (spaceSteps < 3 || x0 >= x1 || t0 >= t1)
                throw new ArgumentException("The PDE needs increasing space and time intervals and at least three spatial steps.");
            RequireInterval(t0, t1, timeSteps, "Time");
            RequireTolerance(tolerance);

            int components = leftNeumann.Length;
            double[] space = Grid(x0, x1, spaceSteps, "Space");
            double dx = (x1 - x0) / spaceSteps;
            double h2 = dx * dx;
            // Squaring a tiny or huge step can underflow to zero or overflow, and either would
            // break the second-difference division.
            if (!Finite(h2) || h2 <= 0)
                throw new ArgumentException("The spatial step is outside the representable range.");
            // Dividing the limit instead of multiplying avoids overflow. For example, 101 nodes, 2
            // components and 100 time steps give 202, which is within 2000000 / 101 = 19801.
            if ((long)space.Length * components > MaxSamples / (timeSteps + 1L))
                throw new ArgumentException("The requested PDE grid and state vector are too large.");

            double[] state = new double[space.Length * components];
            for (int i = 0; i < space.Length; i++) {
                if (check != null) check();
                double[] value = initial(space[i]);
                RequireVector(value, components, "Initial profile");
                Array.Copy(value, 0, state, i * components, components);
            }
            // These buffers are shared by every right-hand-side call and are overwritten for each
            // node, so rhs sees the same arrays each time.
            double[] leftValues = new double[components], rightValues = new double[components];
            double[] value0 = new double[components], first0 = new double[components];
            double[] second0 = new double[components];
            // The same derivative array is returned on every call. It can be reused because
            // ReadDerivative copies it into a stage buffer before the next call.
            double[] derivative = new double[state.Length];
            int last = space.Length - 1;
            Action<double> readBoundaries = t => {
                CopyVector(left(t), leftValues, "Left boundary");
                CopyVector(right(t), rightValues, "Right boundary");
            };
            readBoundaries(t0);
            // Only Dirichlet components are compared with the initial profile, since Neumann data
            // is a slope rather than a value.
            for (int component = 0; component < components; component++) {
                if (!leftNeumann[component])
                    RequireConsistent(state[component], leftValues[component], tolerance);
                if (!rightNeumann[component])
                    RequireConsistent(state[last * components + component],
                        rightValues[component], tolerance);
            }
            // Integrate never changes Dirichlet end entries, because their rates are zero. Copying
            // each stage argument here and imposing current boundary data keeps the differences
            // next to the ends correct.
            double[] projected = new double[state.Length];
            Trajectory result = Integrate((current, lineAtCurrentTime) => {
                readBoundaries(current);
                Array.Copy(lineAtCurrentTime, projected, lineAtCurrentTime.Length);
                ApplyDirichlet(projected, last, leftNeumann, rightNeumann, leftValues, rightValues);
                for (int node = 0; node <= last; node++) {
                    if (node % 32 == 0 && check != null) check();
                    int row = node * components;
                    bool isLeft = node == 0, isRight = node == last;
                    // An end node is evaluated only if at least one of its components is Neumann.
                    // An all-Dirichlet end node skips rhs entirely.
                    bool isBoundary = isLeft || isRight, evaluate = !isBoundary;
                    for (int component = 0; component < components; component++) {
                        int index = row + component;
                        double value = projected[index];
                        value0[component] = value;
                        if (!isBoundary) {
                            double below = projected[index - components];
                            double above = projected[index + components];
                            first0[component] = (above - below) / (2 * dx);
                            second0[component] = (above - value + (below - value)) / h2;
                            continue;
                        }
                        // step points inward: forward in the flattened array at the left end and
                        // backward at the right end.
                        int step = isLeft ? components : -components;
                        // ghostSign flips the one-sided first derivative at the right end, where
                        // the neighbours lie at decreasing x.
                        double ghostSign = isLeft ? 1 : -1;
                        double adjacent = projected[index + step] - value;
                        double beyond = projected[index + 2 * step] - value;
                        if (isLeft ? leftNeumann[component] : rightNeumann[component]) {
                            double boundary = isLeft ? leftValues[component] : rightValues[component];
                            first0[component] = boundary;
                            // Taylor terms cancel so that 4a − 0.5b − 3·sign·dx·g equals u″·dx².
                            // For u = x² at x0 = 0 with dx = 0.1 and g = 0, a = 0.01 and b = 0.04,
                            // giving (0.04 − 0.02) / 0.01 = 2.
                            second0[component] = (4 * adjacent - 0.5 * beyond -
                                3 * ghostSign * dx * boundary) / h2;
                            evaluate = true;
                        } else {
                            double outside = projected[index + 3 * step] - value;
                            // For u = x² at 0 with dx = 0.1, using a = 0.01, b = 0.04 and c =
                            // 0.09, the first derivative is (0.02 − 0.02) / 0.1 = 0 and the second
                            // is (−0.05 + 0.16 − 0.09) / 0.01 = 2. These values reach rhs only
                            // when another component at this node is Neumann.
                            first0[component] = ghostSign * (2 * adjacent - 0.5 * beyond) / dx;
                            second0[component] = (-5 * adjacent + 4 * beyond - outside) / h2;
                        }
                    }
                    if (!evaluate) continue;
                    double[] rates = rhs(current, space[node], value0, first0, second0);
                    RequireSize(rates, components, "PDE right-hand side");
                    for (int component = 0; component < components; component++) {
                        // Dirichlet endpoint values are time-dependent data
                        // rather than unknowns once the line method starts.
                        bool dirichlet = isLeft && !leftNeumann[component] ||
                            isRight && !rightNeumann[component];
                        derivative[row + component] = dirichlet ? 0 : rates[component];
                    }
                }
                return derivative;
            }, t0, state, t1, timeSteps, tolerance, check, false);
            // Stored samples still carry the initial Dirichlet values, because those entries were
            // never integrated, so boundary data for each sample time is written into them in
            // place.
            for (int sample = 0; sample < result.Times.Length; sample++) {
                if (check != null) check();
                readBoundaries(result.Times[sample]);
                ApplyDirichlet(result.Values[sample], last, leftNeumann, rightNeumann,
                    leftValues, rightValues);
            }
            return new PdeSolution(space, result.Times, result.Values, components);
        }

        private static void ApplyDirichlet(double[] state, int lastNode,
            bool[] leftNeumann, bool[] rightNeumann, double[] left, double[] right)
        {
            // left.Length is the component count. Node 0 takes the left values and node lastNode
            // takes the right values, but only for Dirichlet components.
            for (int component = 0; component < left.Length; component++) {
                if (!leftNeumann[component]) state[component] = left[component];
                if (!rightNeumann[component])
                    state[lastNode * left.Length + component] = right[component];
            }
        }

        // A local check catches the common mistake of displaying boundary data
        // that the numerical method silently overrides at the first instant.
        private static void RequireConsistent(double initial, double boundary, double tolerance)
        {
            // The allowed gap is 10 × tolerance clamped to [1e-12, 1e-7], scaled by the larger
            // magnitude but at least 1. With a tolerance of 1e-6, values of 100 may differ by up
            // to 1e-5.
            double scale = Math.Max(1, Math.Max(Math.Abs(initial), Math.Abs(boundary)));
            if (Math.Abs(initial - boundary) > scale * Math.Max(1e-12, Math.Min(1e-7, 10 * tolerance)))
                throw new ArgumentException("The initial profile disagrees with a Dirichlet boundary at the initial time.");
        }

        /// <summary>
        /// Computes state + h × Σ weights[j] × stage[j] per component. Only the first
        /// weights.Length stages are read, and those were all formed earlier in the same attempt.
        /// Every component is written even after a non-finite one appears.
        /// </summary>
        private static bool FormStage(double[] state, double h, double[][] stage,
            double[] weights, double[] result)
        {
            bool finite = true;
            for (int i = 0; i < state.Length; i++) {
                double sum = 0;
                for (int j = 0; j < weights.Length; j++) sum += weights[j] * stage[j][i];
                result[i] = state[i] + h * sum;
                finite &= Finite(result[i]);
            }
            return finite;
        }

        /// <summary>
        /// Returns the largest ratio of |h × Σ ErrorWeights[j] × stage[j]| to tolerance × max(1,
        /// |start|, |end|), which is absolute error for small values and relative error for large
        /// ones. For example, a tolerance of 1e-6, a state near 1000 and an estimate of 5e-4 give
        /// 0.5, so the step is accepted.
        /// </summary>
        private static double LocalError(double[] start, double[] end, double h,
            double[][] stage, double tolerance)
        {
            double max = 0;
            for (int i = 0; i < start.Length; i++) {
                double sum = 0;
                for (int j = 0; j < ErrorWeights.Length; j++) sum += ErrorWeights[j] * stage[j][i];
                double scale = tolerance * Math.Max(1, Math.Max(Math.Abs(start[i]), Math.Abs(end[i])));
                max = Math.Max(max, Math.Abs(h * sum) / scale);
            }
            // A NaN estimate would make every comparison false, so it is turned into infinity to
            // force rejection.
            if (!Finite(max)) return double.PositiveInfinity;
            return max;
        }

        private static bool ReadDerivative(Func<double, double[], double[]> rhs,
            double t, double[] state, double[] derivative)
        {
            // A wrong length throws, but non-finite values are copied anyway and only reported
            // through the return value.
            double[] value = rhs(t, state);
            RequireSize(value, derivative.Length, "Right-hand side");
            bool valid = true;
            for (int i = 0; i < derivative.Length; i++) {
                derivative[i] = value[i];
                valid &= Finite(value[i]);
            }
            return valid;
        }

        private static double[] Grid(double start, double end, int steps, string label)
        {
            RequireInterval(start, end, steps, label);
            double span = end - start;
            // Returns steps + 1 points with the last set exactly to end. For example, 0 to 1 in 4
            // steps gives 0, 0.25, 0.5, 0.75 and 1.
            double[] result = new double[steps + 1];
            result[0] = start;
            for (int i = 1; i <= steps; i++) {
                result[i] = i == steps ? end : start + span * (i / (double)steps);
                // Equal neighbours mean the interval is too narrow for the requested number of
                // steps at double precision.
                if (result[i] == result[i - 1])
                    throw new ArgumentException(label + " steps are below the numerical resolution of the interval.");
            }
            return result;
        }

        private static void RequireInterval(double start, double end, int steps, string label)
        {
            // The span check rejects finite bounds whose difference overflows, such as −1e308 and
            // 1e308.
            if (!Finite(start) || !Finite(end) || !Finite(end - start) || start == end)
                throw new ArgumentException(label + " bounds must be finite and distinct with a finite span.");
            if (steps < 1 || steps > MaxAttempts) throw new ArgumentException(label + " steps are outside the supported range.");
        }

        /// <summary>
        /// Binary search for the index i whose cell [grid[i], grid[i+1]] contains value, for
        /// increasing or decreasing grids of at least two points. On 0, 0.25, 0.5, 0.75, 1 the
        /// value 0.6 gives 2, and the endpoint 1 gives 3.
        /// </summary>
        private static int Interval(double[] grid, double value)
        {
            bool increasing = grid[grid.Length - 1] > grid[0];
            double low = increasing ? grid[0] : grid[grid.Length - 1];
            double high = increasing ? grid[grid.Length - 1] : grid[0];
            if (!Finite(value) || value < low || value > high)
                throw new ArgumentOutOfRangeException("value", "The evaluation point is outside the solution interval.");
            int i = 0, j = grid.Length - 1;
            while (j - i > 1) {
                int mid = i + (j - i) / 2;
                // Keep search monotone directional: this avoids scanning
                // all intervals while never assigning extrapolation to them.
                if (increasing ? grid[mid] <= value : grid[mid] >= value) i = mid; else j = mid;
            }
            return i;
        }

        private static void CopyVector(double[] source, double[] target, string label)
        {
            // Validates length and finiteness before copying, so shared boundary buffers never
            // receive bad data.
            RequireVector(source, target.Length, label);
            Array.Copy(source, target, target.Length);
        }

        private static void RequireVector(double[] values, int expectedSize, string label)
        {
            RequireSize(values, expectedSize, label);
            for (int i = 0; i < values.Length; i++) {
                if (!Finite(values[i])) throw new ArgumentException(label + " must contain only finite numbers.");
            }
        }

        private static void RequireSize(double[] values, int expectedSize, string label)
        {
            if (values == null || values.Length != expectedSize)
                throw new ArgumentException(label + " has the wrong number of components.");
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        private static void RequireTolerance(double tolerance)
        {
            // Accepts tolerances from 1e-14 up to but not including 1. NaN and infinity fail the
            // finiteness test.
            if (!Finite(tolerance) || tolerance < 1e-14 || tolerance >= 1)
                throw new ArgumentException("The solver tolerance must be at least 1e-14 and less than 1.");
        }

        /// <summary>
        /// Output samples at the grid times. Derivatives and DenseSteps are null unless the
        /// trajectory came from SolveOde.
        /// </summary>
        internal sealed class Trajectory
        {
            internal readonly double[] Times;
            internal readonly double[][] Values, Derivatives;
            internal readonly IReadOnlyList<DenseStep> DenseSteps;
            internal Trajectory(double[] times, double[][] values,
                double[][] derivatives, List<DenseStep> dense)
            {
                Times = times;
                Values = values;
                Derivatives = derivatives;
                DenseSteps = dense;
            }

            // Interpolation is confined to the ODE interval. Multiple steps may
            // exist, so locate the one containing the requested time.
            internal double[] At(double time)
            {
                // Interval also rejects times outside the grid. Exact grid times return copies of
                // the stored samples.
                int i = Interval(Times, time);
                if (time == Times[i]) return (double[])Values[i].Clone();
                if (time == Times[i + 1]) return (double[])Values[i + 1].Clone();
                bool increasing = Times[1] > Times[0];
                // Dense steps are contiguous and ordered in the integration direction, so the
                // first step whose End reaches the time contains it.
                int low = 0, high = DenseSteps.Count - 1;
                while (low < high) {
                    int mid = low + (high - low) / 2;
                    if (increasing ? DenseSteps[mid].End < time : DenseSteps[mid].End > time) low = mid + 1;
                    else high = mid;
                }
                return DenseSteps[low].At(time);
            }
        }

        /// <summary>
        /// Per-component interpolant over one accepted substep, stored as five consecutive
        /// coefficients for each component.
        /// </summary>
        internal sealed class DenseStep
        {
            internal const int CoefficientsPerComponent = 5;
            internal readonly double Start, End;
            internal readonly double[] Coefficients;
            internal DenseStep(double first, double last, double[] initial,
                double[] final, double[][] derivatives)
            {
                Start = first;
                End = last;
                double h = last - first;
                Coefficients = new double[initial.Length * CoefficientsPerComponent];
                for (int component = 0; component < initial.Length; component++) {
                    double secant = final[component] - initial[component];
                    double initialSlope = h * derivatives[0][component];
                    double finalSlope = h * derivatives[6][component];
                    // q is the weighted stage sum. Scaled by h, it gives the term that vanishes in
                    // value and slope at both ends.
                    double q = 0;
                    for (int i = 0; i < DenseWeights.Length; i++)
                        q += DenseWeights[i] * derivatives[i][component];
                    int offset = component * CoefficientsPerComponent;
                    // In Evaluate these coefficients reproduce the start value at fraction 0 and
                    // start + secant, the end value, at fraction 1. The slope is h × start
                    // derivative at 0, and c1 − c2 − c3 = h × end derivative at 1.
                    Coefficients[offset] = initial[component];
                    Coefficients[offset + 1] = secant;
                    Coefficients[offset + 2] = initialSlope - secant;
                    Coefficients[offset + 3] = 2 * secant - initialSlope - finalSlope;
                    Coefficients[offset + 4] = h * q;
                }
            }

            internal double[] At(double time)
            {
                // The fraction runs from 0 to 1 across the substep, and this also holds for
                // backward steps, where End − Start is negative.
                double fraction = (time - Start) / (End - Start);
                double[] result = new double[Coefficients.Length / CoefficientsPerComponent];
                for (int component = 0; component < result.Length; component++) {
                    int offset = component * CoefficientsPerComponent;
                    result[component] = Evaluate(fraction,
                        Coefficients[offset], Coefficients[offset + 1], Coefficients[offset + 2],
                        Coefficients[offset + 3], Coefficients[offset + 4]);
                }
                return result;
            }

            // Nested form in the local coordinate keeps the interpolant
            // independent of large absolute times.
            internal static double Evaluate(double fraction, double c0, double c1,
                double c2, double c3, double c4)
            {
                // Every term beyond c1 carries a (1 − fraction) factor and so vanishes at the step
                // end.
                double remainder = 1 - fraction;
                return c0 + fraction * (c1 + remainder * (c2 +
                    fraction * (c3 + remainder * c4)));
            }
        }

        /// <summary>
        /// Node-major samples at each output time. Values[t][n * components + i] is component i at
        /// node n.
        /// </summary>
        internal sealed class PdeSolution
        {
            internal readonly double[] Space, Times;
            internal readonly double[][] Values;
            private readonly int components;
            internal PdeSolution(double[] space, double[] times, double[][] values, int components)
            {
                Space = space;
                Times = times;
                Values = values;
                this.components = components;
            }

            // Both variables are linear between stored grid points.
            internal double[] At(double x, double time)
            {
                // For example, on nodes 0, 0.5, 1 and times 0, 1, the point x = 0.25 at time 0.5
                // gives xi = 0, ti = 0 and fractions 0.5 and 0.5.
                int xi = Interval(Space, x), ti = Interval(Times, time);
                double xf = (x - Space[xi]) / (Space[xi + 1] - Space[xi]);
                double tf = (time - Times[ti]) / (Times[ti + 1] - Times[ti]);
                double[] result = new double[components];
                for (int component = 0; component < components; component++) {
                    int left = xi * components + component, right = left + components;
                    // Interpolates in space at both bracketing times first, then blends those two
                    // results in time.
                    double lowerStart = Lerp(Values[ti][left], Values[ti][right], xf);
                    double upperEnd = Lerp(Values[ti + 1][left], Values[ti + 1][right], xf);
                    result[component] = Lerp(lowerStart, upperEnd, tf);
                }
                return result;
            }

            private static double Lerp(double a, double b, double fraction)
            {
                return (1 - fraction) * a + fraction * b;
            }
        }
    }
}
