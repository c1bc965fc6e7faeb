using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SPM.Tests
{
    public class ExecutionProxyTests
    {
        /// <summary>
        /// A script that waits a second and then writes its working folder to out.txt.
        /// </summary>
        private static string WriteScript(string name)
        {
            string folder = Path.Combine(Machine.Root, name);
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "run.sh");
            File.WriteAllText(script, "#!/bin/sh\nsleep 1\npwd > out.txt\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            return script;
        }

        [Fact]
        public void StartsTheProgramInItsFolderAndWaitsOnlyWithSyn()
        {
            string script = WriteScript("syn");
            string output = Path.Combine(Path.GetDirectoryName(script), "out.txt");

            Assert.Equal(0, Machine.Run("ExecutionProxy.exe", "/Syn \"" + script.Replace('/', '\\') + "\""));
            Assert.Equal(Path.GetDirectoryName(script), File.ReadAllText(output).Trim());

            File.Delete(output);
            Assert.Equal(0, Machine.Run("ExecutionProxy.exe", "\"" + script.Replace('/', '\\') + "\""));
            Assert.False(File.Exists(output));
            Thread.Sleep(2000);
            Assert.True(File.Exists(output));

            // Without a path there is nothing to start.
            Assert.Equal(0, Machine.Run("ExecutionProxy.exe", "/Syn"));
        }
    }
}
