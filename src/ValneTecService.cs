#region usings

using System;
using System.IO;
using System.ServiceProcess;

using ValneTec.CompleteSetup;

#endregion

namespace ValneTec
{
    /// <summary>
    /// The Windows service: on start it verifies the installation and its database, then adds
    /// the example survey.
    /// </summary>
    public class ValneTec : ServiceBase
    {
        public ValneTec()
        {
            ServiceName = "ValneTec";
        }

        protected override void OnStart(string[] args)
        {
            ICompleteSetup completeSetup = CompleteSetup.CompleteSetup.GetInstance();
            completeSetup.OnTrace += EventLog.WriteEntry;
            completeSetup.OnWriteInLogFile += WriteInLogFile;

            completeSetup.Verify();
            completeSetup.AddExampleSurvey();
            completeSetup.GenerateExampleSurveyStructure();
        }

        /// <summary>
        /// Appends the message to ValneTec.log beside the program.
        /// </summary>
        private static void WriteInLogFile(string message)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValneTec.log"),
                DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
    }
}
