// Stand-in for the host editor's process helpers (UnityEditor.Utils): runs a tool for real with
// its output redirected, and keeps the progress count.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace UnityEditor.Utils
{
    public class Program
    {
        readonly Process m_Process;
        readonly Task<string> m_StdOut;
        readonly Task<string> m_StdErr;

        public Program(ProcessStartInfo startInfo)
        {
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            m_Process = Process.Start(startInfo);
            m_StdOut = m_Process.StandardOutput.ReadToEndAsync();
            m_StdErr = m_Process.StandardError.ReadToEndAsync();
        }

        public bool WaitForExit(int milliseconds)
        {
            return m_Process.WaitForExit(milliseconds);
        }

        public int ExitCode { get { return m_Process.ExitCode; } }

        public string StdOut { get { return m_StdOut.Result; } }

        public string StdErr { get { return m_StdErr.Result; } }

        public void Kill()
        {
            if (!m_Process.HasExited)
                m_Process.Kill();
        }
    }

    public class ProcessAbortedException : Exception
    {
        public ProcessAbortedException(string message) : base(message) {}
    }

    public class CommandInvokationFailure : Exception
    {
        readonly string m_StdOut;

        public int ExitCode { get; private set; }

        public CommandInvokationFailure(string message, string commandLine, int exitCode, string stdOut, string stdErr)
            : base(string.Format("{0}\n{1}\nexit code {2}\n{3}{4}", message, commandLine, exitCode, stdOut, stdErr))
        {
            ExitCode = exitCode;
            m_StdOut = stdOut;
        }

        public string StdOutString()
        {
            return m_StdOut;
        }
    }

    public static class Command
    {
        public delegate void WaitingForProcessToExit(Program program);

        public static string Run(ProcessStartInfo startInfo, WaitingForProcessToExit waitingForProcessToExit, string errorMsg, string[] argMask)
        {
            var program = new Program(startInfo);
            try
            {
                do
                {
                    if (waitingForProcessToExit != null)
                        waitingForProcessToExit(program);
                } while (!program.WaitForExit(100));
            }
            catch
            {
                program.Kill();
                throw;
            }

            if (program.ExitCode != 0)
            {
                var commandLine = startInfo.FileName + " " + startInfo.Arguments;
                if (argMask != null)
                {
                    foreach (var secret in argMask)
                        if (secret != null)
                            commandLine = commandLine.Replace(secret, "*****");
                }
                throw new CommandInvokationFailure(errorMsg, commandLine, program.ExitCode, program.StdOut, program.StdErr);
            }
            return program.StdOut;
        }
    }

    public class ProgressHelper
    {
        float m_NumSteps = 1;
        float m_CurrentStep;

        public void Reset(float numSteps)
        {
            m_NumSteps = numSteps;
            m_CurrentStep = 0;
        }

        public float Advance()
        {
            m_CurrentStep++;
            return Math.Min(1.0f, m_CurrentStep / m_NumSteps);
        }

        public void Step(string title, string message)
        {
            EditorUtility.DisplayCancelableProgressBar(title, message, Advance());
        }
    }
}
