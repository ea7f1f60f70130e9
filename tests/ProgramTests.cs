using System.Diagnostics;
using Xunit;

namespace URL2Fax.Tests
{
    /// <summary>
    /// The program's jobs, each through the built URL2FAX.exe run under mono as a user runs it.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Runs URL2FAX.exe with the given arguments and returns its exit status and its output.
        /// </summary>
        private static int Run(string sArguments, out string sOutput, out string sError)
        {
            ProcessStartInfo oStartInfo = new ProcessStartInfo("mono", "\"" + typeof(Converter).Assembly.Location + "\" " + sArguments);
            oStartInfo.UseShellExecute = false;
            oStartInfo.RedirectStandardOutput = true;
            oStartInfo.RedirectStandardError = true;
            using (Process oProcess = Process.Start(oStartInfo))
            {
                System.Threading.Tasks.Task<string> oErrorTask = oProcess.StandardError.ReadToEndAsync();
                sOutput = oProcess.StandardOutput.ReadToEnd();
                sError = oErrorTask.Result;
                oProcess.WaitForExit();
                return oProcess.ExitCode;
            }
        }

        [Fact]
        public void NoArgumentsPrintsUsageAndFails()
        {
            string sOutput, sError;
            Assert.Equal(255, Run("", out sOutput, out sError));
            Assert.Contains("Parameters required.", sError);
            Assert.Contains("Usage: URL2FAX.EXE URL [FAXNumber] [FAXServerName]", sError);
        }
    }
}
