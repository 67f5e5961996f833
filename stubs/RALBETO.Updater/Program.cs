// Stand-in for RALBETO.Updater.exe, the product's own updater inside the downloaded package, which this project
// does not hold. It writes the arguments it was started with, one a line, to updater-args.txt in its own folder.
using System.IO;

internal static class Program {
  private static void Main(string[] args) {
    var file = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "updater-args.txt");
    File.WriteAllLines(file + ".tmp", args);
    File.Move(file + ".tmp", file);
  }
}
