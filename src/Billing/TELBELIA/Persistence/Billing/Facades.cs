/*
 * Reads the billing tables for RA lines, error texts, ICD approvals, PAs, weekly payments and
 * monthly unit counts. Each read goes through Adapt.Query with positional @p0, @p1 parameters and
 * a lambda that maps each row. RALineFacade.Select is the shared RA reader, and the service-line
 * loader also calls it with its own filter. PAProviderFacade keeps one static list of every PA,
 * built on first use and reused by Find and GetList until Reset clears it. Its table-shaped Info
 * lists put a header row first, which CreateHtmlTable renders as th cells, while LoadPAs is a
 * separate, uncached read shaped for service-line checks.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using Claims835;
using CMN;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Billing
{
    public class RALineFacade
    {
        public static RALineFacade Instance { get; } = new RALineFacade();

        internal List<RALine> Select(DbConnection conn, string where, params object[] args)
        {
            return Adapt.Query(conn, "SELECT * FROM ra_line WHERE " + where, r => new RALine
            {
                Id = r.Get<int>("id"), ServiceLineId = r.Get<int?>("service_line_id"), Provider = r.Get<string>("provider"),
                Medicaid = r.Get<string>("medicaid"), ServiceDate = r.Get<DateTime>("service_date"), ICN = r.Get<long>("icn"),
                RADate = r.Get<DateTime>("ra_date"), Billed = r.Get<float>("billed"), Paid = r.Get<float>("paid"),
                Errors = (r.Get<string>("errors") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            }, args);
        }

        public List<RALine> GetByLines(DbConnection conn, List<int> ids)
        {
            // The ids go in as one array parameter matched with ANY, so the whole list is sent in
            // a single query.
            return Select(conn, "service_line_id = ANY(@p0)", ids.ToArray());
        }

        public List<RALine> GetList(DbConnection conn, DateTime date, string medicaid, string provider)
        {
            return Select(conn, "service_date = @p0 AND medicaid = @p1 AND provider = @p2", date, medicaid, provider);
        }
    }

    public class RAErrorFacade
    {
        public static RAErrorFacade Instance { get; } = new RAErrorFacade();

        public string GetDescription(DbConnection conn, string code)
        {
            return Adapt.Query(conn, "SELECT description FROM ra_error WHERE code = @p0", r => r.Get<string>("description"), code).FirstOrDefault();
        }
    }

    public class ICD10ApproveStatusFacade
    {
        public static ICD10ApproveStatusFacade Instance { get; } = new ICD10ApproveStatusFacade();

        public bool IsApproved(DbConnection conn, string icd, string medicaid)
        {
            // A missing row reads as false, because FirstOrDefault of an empty bool list is false,
            // so only a stored approved row counts as approved.
            return Adapt.Query(conn, "SELECT approved FROM icd10_approve_status WHERE icd = @p0 AND medicaid = @p1",
                r => r.Get<bool>("approved"), icd, medicaid).FirstOrDefault();
        }
    }

    public class PAProviderFacade
    {
        /// <summary>
        /// Every PA with its member names and Info tables, or null until All loads it. It is shared
        /// by all callers and stays as loaded until Reset.
        /// </summary>
        static List<PAProvider> cache_;

        public static void Reset() { cache_ = null; }

        /// <summary>The member's PAs (cached until Reset).</summary>
        public static List<PAProvider> Find(string medicaid)
        {
            return All(Adapt.Open).Where(p => p.Medicaid == medicaid).ToList();
        }

        public static List<PAProvider> GetList(DbConnection conn, string paSearch, string medicaidSearch)
        {
            // A blank search term means no filter on that field. Other terms are trimmed and
            // matched as case-sensitive substrings, so searching " 12 " keeps PA numbers
            // containing 12.
            return All(conn).Where(p => (string.IsNullOrWhiteSpace(paSearch) || p.PANumber.Contains(paSearch.Trim()))
                && (string.IsNullOrWhiteSpace(medicaidSearch) || p.Medicaid.Contains(medicaidSearch.Trim()))).ToList();
        }

        static List<PAProvider> All(DbConnection conn)
        {
            // Only the first call fills the cache; later calls return it without touching conn.
            if (cache_ != null) return cache_;
            // Procedure rows per PA as [cpt, modifier, units] strings, held in a lookup so that a
            // PA without lines yields an empty sequence below.
            var lines = Adapt.Query(conn, "SELECT * FROM pa_line", r => new { PA = r.Get<int>("pa_id"), Row = new[] { r.Get<string>("cpt"), r.Get<string>("modifier"), r.Get<int>("units").ToString() } }).ToLookup(x => x.PA, x => x.Row);
            // Detail rows per PA as [provider, cpt, start, end, units], in the same column order
            // as the CPTInfo header set further down.
            var details = Adapt.Query(conn, "SELECT * FROM pa_detail", r => new { PA = r.Get<int>("pa_id"), Row = new[] { r.Get<string>("provider"), r.Get<string>("cpt"), r.Get<DateTime>("start_date").ToString("MM/dd/yyyy"), r.Get<DateTime>("end_date").ToString("MM/dd/yyyy"), r.Get<int>("units").ToString() } }).ToLookup(x => x.PA, x => x.Row);
            // ToDictionary throws if the icd10 table holds a code twice.
            var icds = Adapt.Query(conn, "SELECT * FROM icd10", r => new { Code = r.Get<string>("code"), Text = r.Get<string>("description") }).ToDictionary(x => x.Code, x => x.Text);
            // The member join is LEFT, so a PA without a member row keeps null names. The icd
            // column is split on commas and spaces, and a code missing from the ICD table gets an
            // empty description.
            cache_ = Adapt.Query(conn, "SELECT p.*, m.last_name, m.first_name FROM pa p LEFT JOIN member m ON m.medicaid = p.medicaid", r => new PAProvider
            {
                Id = r.Get<int>("id"), PANumber = r.Get<string>("pa_number"), Medicaid = r.Get<string>("medicaid"),
                StartDate = r.Get<DateTime>("start_date"), EndDate = r.Get<DateTime>("end_date"), Ref = r.Get<string>("ref"),
                ProviderName = r.Get<string>("provider_name"), LastName = r.Get<string>("last_name"), FirstName = r.Get<string>("first_name"),
                DiagnosisInfo = new[] { new[] { "ICD", "Description" } }.Concat((r.Get<string>("icd") ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => new[] { c, icds.ContainsKey(c) ? icds[c] : "" })).ToList()
            });
            foreach (var p in cache_)
            {
                // Each Info list begins with its header row so that CreateHtmlTable prints that
                // row as th cells.
                p.ProceduresInfo = new[] { new[] { "Procedure", "Modifier", "Units" } }.Concat(lines[p.Id]).ToList();
                // Providers come from the first column of the detail rows, with duplicates
                // removed.
                p.ProvidersInfo = new[] { new[] { "Provider" } }.Concat(details[p.Id].Select(d => d[0]).Distinct().Select(d => new[] { d })).ToList();
                p.CPTInfo = new[] { new[] { "Provider", "Procedure", "Start", "End", "Units" } }.Concat(details[p.Id]).ToList();
            }
            return cache_;
        }

        /// <summary>The PAs of each member with their lines and details, for the service lines' PA checks.</summary>
        internal static List<KeyValuePair<string, PAItem>> LoadPAs(DbConnection conn)
        {
            // Pairs each PA with its member id. Unlike All, this is read fresh on every call and
            // ignores the cache.
            var pas = Adapt.Query(conn, "SELECT * FROM pa", r => new KeyValuePair<string, PAItem>(r.Get<string>("medicaid"), new PAItem
            {
                Id = r.Get<int>("id"), PA = r.Get<string>("pa_number"), StartDate = r.Get<DateTime>("start_date"), EndDate = r.Get<DateTime>("end_date")
            }));
            var byId = pas.ToDictionary(p => p.Value.Id, p => p.Value);
            // The row lambdas fill Lines and Details by side effect, and the returned zeros are
            // discarded. The byId indexer needs every pa_id read here to exist in pa, since an
            // unknown key throws KeyNotFoundException.
            Adapt.Query(conn, "SELECT * FROM pa_line", r => { byId[r.Get<int>("pa_id")].Lines.Add(new PAItemLine { CPT = r.Get<string>("cpt"), Modifier = r.Get<string>("modifier") }); return 0; });
            Adapt.Query(conn, "SELECT * FROM pa_detail", r => { byId[r.Get<int>("pa_id")].Details.Add(new PAItemLine { Provider = r.Get<string>("provider"), CPT = r.Get<string>("cpt"), StartDate = r.Get<DateTime>("start_date"), EndDate = r.Get<DateTime>("end_date") }); return 0; });
            return pas;
        }

        public static string CreateHtmlTable(List<string[]> info)
        {
            if (info == null || !info.Any()) return "";
            // Row index 0 becomes th cells and the rest td cells, each HTML-encoded with null
            // shown as empty. For [["A","B"],["x",null]] the result is <table
            // border="1"><tr><th>A</th><th>B</th></tr><tr><td>x</td><td></td></tr></table>.
            return "<table border=\"1\">" + string.Join("", info.Select((row, i) => "<tr>" + string.Join("", row.Select(c =>
                string.Format(i == 0 ? "<th>{0}</th>" : "<td>{0}</td>", WebUtility.HtmlEncode(c ?? ""))) ) + "</tr>")) + "</table>";
        }
    }

    public class WeeklyPayment
    {
        public DateTime RADate { get; set; }
        public float Paid { get; set; }
    }

    public class WeeklyPaymentFacade
    {
        /// <summary>The paid amounts summed per remittance date in the range.</summary>
        public static List<WeeklyPayment> GetRemittancePayments(DbConnection conn, DateTime from, DateTime to)
        {
            // BETWEEN includes both ends, and a date with no RA lines gets no entry rather than a
            // zero.
            return Adapt.Query(conn, "SELECT ra_date, sum(paid) AS paid FROM ra_line WHERE ra_date BETWEEN @p0 AND @p1 GROUP BY ra_date",
                r => new WeeklyPayment { RADate = r.Get<DateTime>("ra_date"), Paid = r.Get<float>("paid") }, from, to);
        }

        /// <summary>What the remittances of the last seven days paid.</summary>
        public static float GetRecentPaymentsAmount(DbConnection conn)
        {
            // The cutoff is midnight seven days back and the comparison is strict, so rows dated
            // exactly on that day are left out. coalesce keeps one row holding 0 when nothing
            // matches, so First does not throw.
            return Adapt.Query(conn, "SELECT coalesce(sum(paid), 0) AS paid FROM ra_line WHERE ra_date > @p0",
                r => r.Get<float>("paid"), DateTime.Today.AddDays(-7)).First();
        }
    }

    public class UnitsStatisticRecord
    {
        public string Department { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// Year times 100 plus month, so ids sort in calendar order: month 12 of year Y is
        /// Y*100+12, below (Y+1)*100+1.
        /// </summary>
        public int MonthId { get { return Year * 100 + Month; } }
        public int Lines { get; set; }
        public int Units { get; set; }
    }

    public class UnitsStatisticRecordFacade
    {
        /// <summary>The service lines' units per department (DB) and month in the range.</summary>
        public static List<UnitsStatisticRecord> GetRecords(DbConnection conn, DateTime from, DateTime to)
        {
            // Groups by db, year and month, where 1, 2, 3 are the select positions. Both range
            // ends are included, and a month appears only where it has lines.
            return Adapt.Query(conn, @"SELECT db, extract(year FROM service_date)::int AS y, extract(month FROM service_date)::int AS m,
                count(*)::int AS lines, sum(units)::int AS units FROM service_line WHERE service_date BETWEEN @p0 AND @p1 GROUP BY 1, 2, 3",
                r => new UnitsStatisticRecord { Department = r.Get<string>("db"), Year = r.Get<int>("y"), Month = r.Get<int>("m"),
                    Lines = r.Get<int>("lines"), Units = r.Get<int>("units") }, from, to);
        }
    }
}
