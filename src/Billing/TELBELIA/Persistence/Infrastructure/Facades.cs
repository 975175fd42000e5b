/*
 * Writes member lock-in rows on the caller's connection and transaction, committing nothing
 * itself. It also reads a billing provider's NPI and name by REF, returning null when no row
 * matches; the service-line loader uses that lookup for each line's lock-in.
 */
using System.Data.Common;
using System.Linq;
using CMN;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Infrastructure
{
    public class MemberLockInProviderFacade
    {
        public static void Save(MemberLockInProvider item, DbConnection conn, DbTransaction tran)
        {
            Adapt.Command(conn, tran, "INSERT INTO member_lock_in_provider (member_id, start_date, ref) VALUES (@p0, @p1, @p2)",
                item.MemberId, item.StartDate, item.REF).ExecuteNonQuery();
        }
    }

    public class BillingProviderFacade
    {
        public static LockInItem GetByREF(string @ref, DbConnection conn)
        {
            return Adapt.Query(conn, "SELECT * FROM billing_provider WHERE ref = @p0",
                r => new LockInItem { NPI = r.Get<string>("npi"), Name = r.Get<string>("name") }, @ref).FirstOrDefault();
        }
    }
}
