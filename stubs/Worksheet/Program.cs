// Stand-in for the math-worksheet host program (not the host itself): loads the plug-ins found
// beside it and runs the worksheet file named on the command line, one region a line.
using System;
using System.IO;
using SMath.Worksheet;

if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: Worksheet FILE (a worksheet text file)");
    return 2;
}
using (WorksheetRunner runner = new WorksheetRunner())
{
    foreach (var plugin in WorksheetRunner.LoadPlugins(AppContext.BaseDirectory)) runner.Register(plugin);
    // Ctrl+C interrupts the running line instead of the program.
    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; runner.Store.Cancel = true; };
    using (StreamReader reader = File.OpenText(args[0])) runner.Run(reader, Console.Out);
}
return 0;
