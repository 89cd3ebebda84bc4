using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SMath.Extensibility;
using SMath.Math;
using SMath.Worksheet;
using Xunit;

namespace SMathOptimization.Tests
{
    /// <summary>Runs worksheet text as the console does: the plug-ins found beside the tests, registered, then the lines in order.</summary>
    internal static class Sheet
    {
        /// <summary>What each evaluation line prints after its " = ".</summary>
        internal static string[] Run(string text, Action<Store> started = null)
        {
            using (WorksheetRunner runner = new WorksheetRunner())
            {
                foreach (IPluginLowLevelEvaluationFast plugin in WorksheetRunner.LoadPlugins(AppContext.BaseDirectory)) runner.Register(plugin);
                started?.Invoke(runner.Store);
                StringWriter output = new StringWriter();
                runner.Run(new StringReader(text), output);
                return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.TrimEnd('\r').Substring(line.LastIndexOf(" = ", StringComparison.Ordinal) + 3)).ToArray();
            }
        }

        /// <summary>The numbers of a printed result, units left out.</summary>
        internal static double[] Numbers(string result)
        {
            string values = Regex.Replace(result, @"'\w+(\^-?[\d.]+)?", "");
            return Regex.Matches(values, @"-?\d+(\.\d+)?(E[-+]?\d+)?").Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture)).ToArray();
        }

        internal static void Near(string result, params double[] expected)
        {
            double[] actual = Numbers(result);
            Assert.True(expected.Length == actual.Length, result);
            for (int i = 0; i < expected.Length; i++) Assert.True(Math.Abs(actual[i] - expected[i]) <= 1e-6 * Math.Max(1, Math.Abs(expected[i])), result);
        }
    }
}
