using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace amsiCodeScan
{
    class Program
    {
        [DllImport("amsi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AmsiInitialize(string appName, out IntPtr amsiContext);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AmsiUninitialize(IntPtr amsiContext);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AmsiOpenSession(IntPtr amsiContext, out IntPtr session);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AmsiCloseSession(IntPtr amsiContext, IntPtr session);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AmsiScanBuffer(IntPtr amsiContext, byte[] buffer, uint length, string contentName, IntPtr session, out int result);

        private const int AMSI_RESULT_CLEAN = 0;
        private const int AMSI_RESULT_NOT_DETECTED = 1;
        private const int AMSI_RESULT_DETECTED = 0x8000;

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Por favor, proporciona la dirección del fichero a escanear como parámetro.");
                return;
            }

            string filePath = args[0];
            if (!File.Exists(filePath))
            {
                Console.WriteLine("El fichero especificado no existe.");
                return;
            }

            // ReadLines reads lazily, so read errors arise inside the try below and the AMSI
            // handles are still released.
            IEnumerable<string> lines = File.ReadLines(filePath);
            int lineIndex = 0;
            bool redFlag = false;

            IntPtr amsiContext;
            string readedLinesBuffer = "";
            IntPtr session;

            int hr = AmsiInitialize("MiAplicacion", out amsiContext);
            if (hr != 0)
            {
                Console.WriteLine("Error al inicializar AMSI.");
                return;
            }

            hr = AmsiOpenSession(amsiContext, out session);
            if (hr != 0)
            {
                Console.WriteLine("Error al abrir sesión AMSI.");
                // The context was opened, so it must be released even though the session failed.
                AmsiUninitialize(amsiContext);
                return;
            }

            try
            {
                foreach (string line in lines)
                {
                    // Lines are joined with no separator, so each scan sees every line since the
                    // last detection. Content split across lines can then match. The joined text
                    // is rescanned in full each time, so the cost grows with the square of the
                    // line count.
                    readedLinesBuffer += line;
                    // UTF-16 bytes; the length passed to AmsiScanBuffer is in bytes, twice the
                    // character count.
                    byte[] buffer = Encoding.Unicode.GetBytes(readedLinesBuffer);
                    lineIndex++;

                    int result;
                    hr = AmsiScanBuffer(amsiContext, buffer, (uint)buffer.Length, "MiCodigo", session, out result);
                    if (hr != 0)
                    {
                        // On a failed scan the buffer is kept, so the next line rescans this text
                        // too.
                        Console.WriteLine("Error al escanear la línea " + lineIndex);
                    }
                    else if (result >= AMSI_RESULT_DETECTED)
                    {
                        Console.WriteLine("Línea " + lineIndex + " detectada como maliciosa: " + line);
                        // Clearing after a hit means later lines are judged without the flagged
                        // text, so one detection is not reported again on every following line.
                        readedLinesBuffer = "";
                        redFlag = true;
                    }
                    else if (result != AMSI_RESULT_CLEAN && result != AMSI_RESULT_NOT_DETECTED)
                    {
                        Console.WriteLine("Línea " + lineIndex + " con resultado desconocido.");
                    }
                }
            }
            finally
            {
                // The session is closed before its context is uninitialized.
                AmsiCloseSession(amsiContext, session);
                AmsiUninitialize(amsiContext);
            }

            // Only detections set redFlag. An empty file, scan errors or unknown results still
            // print this message.
            if (!redFlag)
            {
                Console.WriteLine("No se detectaron líneas maliciosas.");
            }
        }
    }
}
