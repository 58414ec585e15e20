using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace amsiCodeScan.Tests
{
    // One class: each test swaps Console.Out, so they must not run in parallel.
    public class ProgramTests : IDisposable
    {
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
                Assembly.Load("amsiCodeScan").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void MissingArgumentOrFileIsReported()
        {
            Assert.Equal("Por favor, proporciona la dirección del fichero a escanear como parámetro." + Environment.NewLine, Run());
            Assert.Equal("El fichero especificado no existe." + Environment.NewLine, Run(Path.Combine(folder.FullName, "none.txt")));
        }
    }
}
