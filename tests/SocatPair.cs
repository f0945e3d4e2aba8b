/*
 * Provides a pair of connected pseudo-terminals for one test by running socat, which links them
 * under paths A and B in a fresh temporary directory. The constructor polls every 20 ms, for up to
 * five seconds, until both links exist; Dispose kills socat and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ModbusLib.Tests
{
    /// <summary>
    /// A serial line for one test: a socat pseudo-terminal pair with links A and B.
    /// </summary>
    public class SocatPair : IDisposable
    {
        public string A;
        public string B;

        private string Dir;
        private Process Socat;

        public SocatPair()
        {
            Dir = Path.Combine(Path.GetTempPath(), "modbus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            A = Path.Combine(Dir, "A");
            B = Path.Combine(Dir, "B");
            // raw,echo=0 passes bytes through unchanged and sends nothing back to the writer.
            Socat = Process.Start("socat", String.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", A, B));
            Stopwatch sw = Stopwatch.StartNew();
            while (!(File.Exists(A) && File.Exists(B)))
            {
                if (sw.ElapsedMilliseconds > 5000)
                {
                    throw new Exception("socat did not make the pair");
                }
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Socat.Kill();
            Socat.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
