/*
 * Shared helpers for the tests: the certificate folder under XDG_CONFIG_HOME, a writer that stores
 * given bytes in a fresh temp folder and returns the path, sample UTF-8 content, and a row lookup
 * by first column. The assembly attribute makes the tests run one at a time.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarriDex.Tests
{
    /// <summary>
    /// Files for the tests, and the certificates that stubs/setup-certs.sh made.
    /// </summary>
    internal static class TestFiles
    {
        internal static readonly string CertificatesFolder =
            Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "garridex-certs");

        internal static string NewFile(string name, byte[] content)
        {
            // A new GUID-named folder for each call lets several files share one name without
            // overwriting each other.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        internal static byte[] Content = System.Text.Encoding.UTF8.GetBytes("Contract de test GarriDex, pagina 1.");

        /// <summary>The index of the row whose first column is name.</summary>
        internal static int IndexOf(Func<int, ArrayList> rows, int count, string name)
        {
            for (int i = 0; i < count; i++)
            {
                // The rows delegate is called with each index in turn, and the first column is
                // cast to string.
                if ((string)rows(i)[0] == name)
                {
                    return i;
                }
            }
            throw new InvalidOperationException(name + " is not listed");
        }
    }
}
