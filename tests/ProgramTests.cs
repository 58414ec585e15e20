using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace amsiCodeScan.Tests
{
    // One class: each test swaps Console.Out, so they must not run in parallel.
    public class ProgramTests : IDisposable
    {
        private const string Sample = "AMSI Test Sample: 7e72c3ce-861b-4339-8740-0ac1484c1386";

        private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory();

        public void Dispose() => folder.Delete(true);

        // Runs the program's entry point with args and returns what it printed.
        private static string Run(params string[] args)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The args array is wrapped in an object[] so Invoke passes it as Main's single
                // string[] parameter rather than as separate arguments.
                Assembly.Load("amsiCodeScan").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so a throwing entry point leaves Console.Out usable for
                // other tests.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        private string Write(params string[] lines)
        {
            // A GUID name keeps several files written by one test from overwriting each other.
            string path = Path.Combine(folder.FullName, Guid.NewGuid() + ".txt");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void MissingArgumentOrFileIsReported()
        {
            Assert.Equal("Por favor, proporciona la dirección del fichero a escanear como parámetro." + Environment.NewLine, Run());
            Assert.Equal("El fichero especificado no existe." + Environment.NewLine, Run(Path.Combine(folder.FullName, "none.txt")));
        }

        [Fact]
        public void FlaggedLineIsPrintedOrCleanFileSaysSo()
        {
            string flagged = "x = \"" + Sample + "\";";
            // Line numbers in the report are 1-based.
            Assert.Equal("Línea 2 detectada como maliciosa: " + flagged + Environment.NewLine,
                Run(Write("int a = 1;", flagged, "int b = 2;")));
            Assert.Equal("No se detectaron líneas maliciosas." + Environment.NewLine,
                Run(Write("int a = 1;", "int b = 2;")));
        }

        [Fact]
        public void LinesAreJoinedWithoutSeparator()
        {
            string second = Sample.Substring(20);
            Assert.Equal("Línea 2 detectada como maliciosa: " + second + Environment.NewLine,
                Run(Write(Sample.Substring(0, 20), second)));
        }
    }
}
