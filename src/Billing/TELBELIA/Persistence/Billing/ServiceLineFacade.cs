/*
 * Builds the service lines of a date range for billing. GetList reads the lines with their member,
 * then fills each line's ICD texts, PAs, RA lines, lock-in provider, daily plan, rate and status
 * from tables read once for the whole batch. The other methods work on those loaded lines:
 * IsBillable and IsAdjustable read the status GetList set, and Filter narrows a list by a
 * ServiceLineFilter. SplitLines breaks lines up by plan items for a claim, and CalculateAverage
 * gives a provider's expected weekly amount.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Linq;
using Claims835;
using CMN;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Infrastructure;

namespace TELBELIA.Persistence.Billing
{
    public class ServiceItemFacade
    {
        public static DateTime ICD10Date { get { return ServiceEvent.ICD10Date; } }
    }

    public class ServiceLineFacade
    {
        public static ServiceLineFacade Instance { get; } = new ServiceLineFacade();

        /// <summary>The lines of a date range with their member, PAs, RA lines, plan, lock-in, rate and status.</summary>
        public List<ServiceLine> GetList(DbConnection conn, DateTime from, DateTime to)
        {
            // The member join is LEFT, so a line with no member row gets a null Eligibility, which
            // CalculateLineStatus turns into NotEligible. Enum.Parse throws on a program_type that
            // is not a MedicaidProviderType name.
            var lines = Adapt.Query(conn, @"SELECT l.*, m.medicaid AS member, m.last_name, m.first_name, m.dob, m.sex, m.is_eligible
                FROM service_line l LEFT JOIN member m ON m.medicaid = l.medicaid
                WHERE l.service_date BETWEEN @p0 AND @p1 ORDER BY l.id", r => new ServiceLine
            {
                Id = r.Get<int>("id"), DB = r.Get<string>("db"), Provider = r.Get<string>("provider"),
                Medicaid = r.Get<string>("medicaid"), ServiceDate = r.Get<DateTime>("service_date"),
                ServiceType = r.Get<string>("service_type"), CPT = r.Get<string>("cpt"), Units = r.Get<int>("units"),
                Rate = r.Get<float?>("rate"), Mod = r.Get<string>("mod"), Label = r.Get<string>("label"),
                ICD = r.Get<string>("icd"), ProgramType = (MedicaidProviderType)Enum.Parse(typeof(MedicaidProviderType), r.Get<string>("program_type")),
                RenderingProviderId = r.Get<string>("rendering_provider_id"), TellusStatus = r.Get<string>("tellus_status"),
                ClaimsInfo = r.Get<string>("claims_info"), IsActive = r.Get<bool>("is_active"),
                Eligibility = r.Get<string>("member") == null ? null : new Eligibility
                {
                    Member = r.Get<string>("member"), LastName = r.Get<string>("last_name"), FirstName = r.Get<string>("first_name"),
                    DOB = r.Get<DateTime>("dob"), Sex = r.Get<string>("sex"), IsEligibile = r.Get<bool>("is_eligible")
                }
            }, from, to);

            // All PAs and all linked RA lines are read, not only those of the range, and they are
            // matched to lines in memory below.
            var pas = PAProviderFacade.LoadPAs(conn);
            // The NOT NULL filter is what makes ServiceLineId.Value safe to read here.
            var ra = RALineFacade.Instance.Select(conn, "service_line_id IS NOT NULL").ToLookup(x => x.ServiceLineId.Value);
            // Plan rows are keyed by member id joined to the service date's ticks, the same key
            // built for each line below, so only items of the same member and day match.
            var plan = Adapt.Query(conn, "SELECT * FROM plan_item WHERE service_date BETWEEN @p0 AND @p1",
                r => new { Key = r.Get<string>("medicaid") + r.Get<DateTime>("service_date").Ticks, Kind = r.Get<string>("kind"),
                    Item = new PlanItem { Code = r.Get<string>("code"), Units = r.Get<int>("units") } }, from, to).ToLookup(x => x.Key);
            // Sorted by start date so that LastOrDefault below finds the latest lock-in that began
            // on or before the service date.
            var lockIns = Adapt.Query(conn, "SELECT * FROM member_lock_in_provider ORDER BY start_date",
                r => new MemberLockInProvider { MemberId = r.Get<string>("member_id"), StartDate = r.Get<DateTime>("start_date"), REF = r.Get<string>("ref") });
            var icds = Adapt.Query(conn, "SELECT * FROM icd10", r => new { Code = r.Get<string>("code"), Text = r.Get<string>("description") })
                .ToDictionary(x => x.Code, x => x.Text);
            foreach (var l in lines)
            {
                l.ICD10 = (l.ICD ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Lists one code per line as "code, description", with an empty description for an
                // unknown code; it stays null when the line has no codes.
                l.ICDText = l.ICD10.Any() ? string.Join("\n", l.ICD10.Select(c => c + ", " + (icds.ContainsKey(c) ? icds[c] : ""))) : null;
                l.PAs = pas.Where(p => p.Key == l.Medicaid).Select(p => p.Value).ToList();
                l.RecentRALines = ra[l.Id].ToList();
                // With lock-ins starting on day 1 and day 10, a line on day 12 gets day 10's, a
                // line on day 5 gets day 1's, and a line before day 1 gets none, leaving LockInREF
                // and LockInItem unset.
                var lockIn = lockIns.LastOrDefault(x => x.MemberId == l.Medicaid && x.StartDate <= l.ServiceDate);
                if (lockIn != null)
                {
                    l.LockInREF = lockIn.REF;
                    // Runs one billing_provider query per line that has a lock-in.
                    l.LockInItem = BillingProviderFacade.GetByREF(lockIn.REF, conn);
                }
                var items = plan[l.Medicaid + l.ServiceDate.Ticks];
                if (items.Any())
                {
                    l.ServicePlan = new ServicePlan();
                    // Items are grouped by kind and each kind's list is stored under its key. A
                    // day without plan rows leaves ServicePlan unset.
                    foreach (var g in items.GroupBy(x => x.Kind)) l.ServicePlan.Items[g.Key] = g.Select(x => x.Item).ToList();
                }
                // The rate must come first because CalculateLineStatus reads CalculatedRate.
                // RecentRALines must also be set by now for its paid and denied checks.
                l.CalculatedRate = CalculateRate(l);
                l.Status = CalculateLineStatus(l);
            }
            return lines;
        }

        /// <summary>The line's own rate and modifier when set, else the rate of its procedure code.</summary>
        public PayRate CalculateRate(ServiceLine line)
        {
            if (line.Rate != null)
                return new PayRate { AmountPerUnit = line.Rate.Value, Modifier = line.Mod };
            // Otherwise the first procedure_rate row for the CPT is used, with NULLS FIRST putting
            // the unmodified rate ahead of modified ones. With no row a default PayRate is
            // returned. This reads through Adapt.Open, not the caller's connection.
            return Adapt.Query(Adapt.Open, "SELECT * FROM procedure_rate WHERE cpt = @p0 ORDER BY modifier NULLS FIRST",
                r => new PayRate { AmountPerUnit = r.Get<float>("amount_per_unit"), Modifier = r.Get<string>("modifier") }, line.CPT)
                .FirstOrDefault() ?? new PayRate();
        }

        public ServiceLineStatus CalculateLineStatus(ServiceLine line)
        {
            // Checks run in order and the first match wins: not eligible, no positive rate, paid
            // or underpaid, denied, billed, else NeedToBill. An eligible line with a rate, a CLAIM
            // label and one unpaid RA line is Denied, not Billed.
            var type = ServiceLineStatus.Types.NeedToBill;
            if (line.Eligibility == null || !line.Eligibility.IsEligibile) type = ServiceLineStatus.Types.NotEligible;
            else if (line.CalculatedRate == null || line.CalculatedRate.AmountPerUnit <= 0) type = ServiceLineStatus.Types.NoRate;
            else if (line.RecentRALines.Any(r => r.IsPaid)) type = line.Paid >= line.ToBill ? ServiceLineStatus.Types.Paid : ServiceLineStatus.Types.Underpaid;
            else if (line.RecentRALines.Any()) type = ServiceLineStatus.Types.Denied;
            else if (line.Label != null && line.Label.StartsWith("CLAIM")) type = ServiceLineStatus.Types.Billed;
            return new ServiceLineStatus { Type = type };
        }

        /// <summary>Billable: it needs billing; with delay (billRecent false) lines of the last week wait.</summary>
        public bool IsBillable(ServiceLine line, bool billRecent)
        {
            // A null status is never billable. Without billRecent the date must fall before today
            // minus seven days: on day 20 the cutoff is day 13, so a day-13 line waits and a
            // day-12 line is billable.
            return line.Status != null && line.Status.Type == ServiceLineStatus.Types.NeedToBill
                && (billRecent || line.ServiceDate < DateTime.Today.AddDays(-7));
        }

        /// <summary>Adjustable (void or replace): a paid claim stands for it.</summary>
        public bool IsAdjustable(ServiceLine line)
        {
            return line.Status != null && (line.Status.Type == ServiceLineStatus.Types.Paid || line.Status.Type == ServiceLineStatus.Types.Underpaid);
        }

        /// <summary>The Info cell: the units, then one cell per RA line (paid green, denied red).</summary>
        public List<DrawUnit> GetServiceDrawUnits(ServiceLine line)
        {
            // The first cell is the units, such as "4U". RA cells follow in ICN order, paid ones
            // showing "$" and the paid amount and the rest their error codes joined by commas.
            var res = new List<DrawUnit> { new DrawUnit { Text = line.Units + "U" } };
            res.AddRange(line.RecentRALines.OrderBy(r => r.ICN).Select(r => new DrawUnit
            {
                Text = r.IsPaid ? "$" + r.Paid : string.Join(",", r.Errors),
                BackColor = r.IsPaid ? Color.LightGreen : Color.LightCoral
            }));
            return res;
        }

        public List<ServiceLine> Filter(List<ServiceLine> lines, ServiceLineFilter f, DbConnection conn)
        {
            var res = new List<ServiceLine>();
            foreach (var l in lines)
            {
                // Null or empty Medicaids, Errors, Label, Name or DB mean no filter. A non-null
                // Providers or ServiceLineIds list filters even when empty, so an empty one of
                // these drops every line.
                if (f.Medicaids != null && f.Medicaids.Any() && !f.Medicaids.Contains(l.Medicaid)) continue;
                if (f.Providers != null && !f.Providers.Contains(l.Provider)) continue;
                if (!string.IsNullOrEmpty(f.Label) && (l.Label ?? "").IndexOf(f.Label, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (f.Errors != null && f.Errors.Any() && !f.Errors.Intersect(l.LastEOB).Any()) continue;
                // && binds tighter than ||, so this skips lines with a PA under SkipWithPA and
                // lines without one under SkipWithoutPA.
                if (f.SkipWithPA && l.HasPA || f.SkipWithoutPA && !l.HasPA) continue;
                if (f.SkipPaid && l.Paid > 0) continue;
                // LineStatus 0 means any status; any other value also drops lines that have no
                // status.
                if (f.LineStatus != 0 && (l.Status == null || l.Status.Type != f.LineStatus)) continue;
                if (!string.IsNullOrEmpty(f.Name) && l.FullName.IndexOf(f.Name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // NONE acts as no DB filter. With ExceptDB false only lines of that DB stay, and
                // with ExceptDB true only the others stay.
                if (!string.IsNullOrEmpty(f.DB) && f.DB != "NONE" && (l.DB == f.DB) == f.ExceptDB) continue;
                if (f.ServiceLineIds != null && !f.ServiceLineIds.Contains(l.Id)) continue;
                if (l.FirstICD == null)
                {
                    if (f.SkipWithoutICD) continue;
                }
                else if (f.SkipApprovedICD || f.SkipNotApprovedICD)
                {
                    // Runs one approval query per line that has an ICD whenever either approval
                    // flag is set. A missing approval row counts as not approved.
                    bool approved = ICD10ApproveStatusFacade.Instance.IsApproved(conn, l.FirstICD, l.Medicaid);
                    if (approved ? f.SkipApprovedICD : f.SkipNotApprovedICD) continue;
                }
                res.Add(l);
            }
            return res;
        }

        /// <summary>For the claim: a line whose daily plan has several items becomes a line per item with its units.</summary>
        public static List<ServiceLine> SplitLines(List<ServiceLine> lines)
        {
            var res = new List<ServiceLine>();
            foreach (var l in lines)
            {
                var plan = l.DailyPlan;
                // A line splits only with at least two plan items whose units add up to the
                // line's. For example, 6 units with items of 4 and 2 become copies of 4 and 2
                // units, while items of 4 and 3 leave the line whole.
                if (plan.Count < 2 || plan.Sum(p => p.Units) != l.Units) { res.Add(l); continue; }
                foreach (var p in plan)
                {
                    var part = l.Copy();
                    part.Units = p.Units;
                    res.Add(part);
                }
            }
            return res;
        }

        /// <summary>
        /// The expected weekly amount of a provider: the mean of its weeks' totals, leaving out the weeks
        /// more than percentage % away from the plain mean (all weeks when none is that close).
        /// </summary>
        public static float CalculateAverage(List<ServiceLineGroup> groups, int percentage)
        {
            if (!groups.Any()) return 0f;
            float mean = groups.Average(g => g.TotalToBill);
            // The band is percentage % of the mean's absolute value. Totals 100, 100, 100, 200
            // with 25 give a mean of 125 and a band of 31.25, so the 200 week is dropped and the
            // result is 100.
            var near = groups.Where(g => Math.Abs(g.TotalToBill - mean) <= Math.Abs(mean) * percentage / 100f).ToList();
            return near.Any() ? near.Average(g => g.TotalToBill) : mean;
        }
    }
}
