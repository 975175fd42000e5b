// Stand-in for the eligibility / claims upload robot. The real one drives the state's MMIS claims
// web site, a host that is not here. This one uploads nothing: on its own thread it writes to
// ResultPath which file it took and how many claims (CLM segments) it holds, then reports Done.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TELBELIA.Robots.Eligibility
{
    public class EligibilityRobotRequest
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string SecretCode { get; set; }
        public string FilePath { get; set; }
        public string ResultPath { get; set; }
        public bool Headless { get; set; }
        public Action<RobotContext> ProgressChanged { get; set; }
    }

    public class RobotProgress
    {
        public bool Done { get; set; }
        public string Message { get; set; }
    }

    public class RobotContext
    {
        public RobotProgress Progress { get; set; }
    }

    public class EligibilityRobot
    {
        public void Start(EligibilityRobotRequest request)
        {
            new Thread(() =>
            {
                int claims = File.ReadAllText(request.FilePath).Split('~').Count(s => s.Trim().StartsWith("CLM*"));
                string message = string.Format("Stand-in robot: took {0} with {1} claim(s); nothing was uploaded.", Path.GetFileName(request.FilePath), claims);
                File.WriteAllText(request.ResultPath, message);
                if (request.ProgressChanged != null)
                    request.ProgressChanged(new RobotContext { Progress = new RobotProgress { Done = true, Message = message } });
            }) { IsBackground = true }.Start();
        }
    }
}
