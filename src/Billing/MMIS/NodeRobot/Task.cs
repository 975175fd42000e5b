using System.Collections.Generic;
using TELBELIA.DomainModel.Billing;

namespace Billing.MMIS.NodeRobot
{
    public enum TaskType { Info }

    /// <summary>A task of the node robot: what to do with a provider's lines.</summary>
    public class Task
    {
        public string Provider { get; set; }
        public TaskType Type { get; set; }
        public List<ServiceLine> Lines { get; set; }
    }
}
