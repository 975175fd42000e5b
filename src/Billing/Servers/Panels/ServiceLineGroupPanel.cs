/*
 * Delegate types for supplying service lines and a line filter on demand.
 */
using System.Collections.Generic;
using TELBELIA.DomainModel.Billing;

namespace Servers.Panels
{
    public class ServiceLineGroupPanel
    {
        public delegate List<ServiceLine> GetLines();
        public delegate ServiceLineFilter GetFilter();
    }
}
