/*
 * Domain types of billing: service lines with the member's eligibility, PAs, ICD-10 codes, rates
 * and matched RA lines, plus statuses, filters, groups and provider lists. Most ServiceLine
 * members are computed on every read from PAs, RecentRALines, CalculatedRate and ServicePlan, so
 * they follow any change to those at once. Only the provider table is cached. PAItem picks the
 * single PA that every PA check looks at. ToBill, Paid and Own turn rate, units and remittance
 * into amounts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Claims835;
using CMN;

namespace TELBELIA.DomainModel.Billing
{
    public enum MedicaidProviderType { FFS, MCO }
    /// <summary>
    /// In MainForm's LoadLines, All is the one choice that loads every line's RA lines before
    /// display.
    /// </summary>
    public enum RALoadingType { None, EachLine, All }
    /// <summary>
    /// Prepare837p turns these into frequency codes (Primary 1, Void 8, Adjust 7), and any type but
    /// Primary also adds the replaced ICN.
    /// </summary>
    public enum ClaimType { Primary, Void, Adjust }

    /// <summary>A service given to a member on a date, with its ICD-10 codes.</summary>
    public class ServiceEvent
    {
        public static DateTime ICD10Date = new DateTime(2015, 10, 1);
        public DateTime ServiceDate { get; set; }
        public List<string> ICD10 { get; set; } = new List<string>();
    }

    public class Eligibility
    {
        public bool IsEligibile { get; set; }
        public string Member { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public DateTime DOB { get; set; }
        public string Sex { get; set; }
    }

    public class PayRate
    {
        public float AmountPerUnit { get; set; }
        public string Modifier { get; set; }
    }

    public class DrawUnit
    {
        public string Text { get; set; }
        public Color BackColor { get; set; } = Color.White;
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; }
    }

    public class PlanItem
    {
        public string Code { get; set; }
        public int Units { get; set; }
    }

    /// <summary>The member's plan on the line's date, by kind of plan.</summary>
    public class ServicePlan
    {
        /// <summary>
        /// Keyed by kind of plan; DailyPlan flattens all kinds into one list.
        /// </summary>
        public Dictionary<string, List<PlanItem>> Items { get; } = new Dictionary<string, List<PlanItem>>();
    }

    public class ServiceLineKey
    {
        public string Provider { get; set; }
        public string Medicaid { get; set; }
        public DateTime Date { get; set; }

        public override bool Equals(object obj)
        {
            var k = obj as ServiceLineKey;
            // Keys are equal when Provider, Medicaid and Date match. Date compares ticks, so the
            // same day at different times gives different keys.
            return k != null && k.Provider == Provider && k.Medicaid == Medicaid && k.Date == Date;
        }
        public override int GetHashCode()
        {
            // The hash comes from the same three values, so equal keys give equal hashes.
            return (Provider + "|" + Medicaid + "|" + Date.Ticks).GetHashCode();
        }
    }

    public class ServiceLineStatus
    {
        /// <summary>
        /// Numbering starts at 1, so an unset Types value (0) is none of the named statuses.
        /// </summary>
        public enum Types { NeedToBill = 1, Billed, Paid, Underpaid, Denied, NotEligible, NoRate }

        public Types Type { get; set; }

        public static string GetTitle(Types type)
        {
            switch (type)
            {
                case Types.NeedToBill: return "Need to bill";
                case Types.Billed: return "Billed";
                case Types.Paid: return "Paid";
                case Types.Underpaid: return "Underpaid";
                case Types.Denied: return "Denied";
                case Types.NotEligible: return "Not eligible";
                // NoRate, 0 and any value outside the enum all land here.
                default: return "No rate";
            }
        }
    }

    /// <summary>A PA's line (procedure code) or detail (provider, procedure code and dates).</summary>
    public class PAItemLine
    {
        public string Provider { get; set; }
        public string CPT { get; set; }
        public string Modifier { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>A prior authorization of a member.</summary>
    public class PAItem
    {
        public int Id { get; set; }
        public string PA { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<PAItemLine> Lines { get; } = new List<PAItemLine>();
        public List<PAItemLine> Details { get; } = new List<PAItemLine>();
        /// <summary>
        /// Both ends are inclusive, and the comparison includes the time of day.
        /// </summary>
        public bool Covers(DateTime d) { return StartDate <= d && d <= EndDate; }
    }

    public class LockInItem
    {
        public string NPI { get; set; }
        public string Name { get; set; }
    }

    public class ServiceLine : ServiceEvent
    {
        public int Id { get; set; }
        public string DB { get; set; }
        public string Provider { get; set; }
        public string Medicaid { get; set; }
        public string ServiceType { get; set; }
        public string CPT { get; set; }
        public int Units { get; set; }
        public Eligibility Eligibility { get; set; }
        /// <summary>
        /// Gives last name, comma, first name, or an empty string without eligibility.
        /// </summary>
        public string FullName { get { return Eligibility == null ? "" : Eligibility.LastName + ", " + Eligibility.FirstName; } }
        public bool IsActive { get; set; }
        public MedicaidProviderType ProgramType { get; set; }
        public string LockInREF { get; set; }
        public LockInItem LockInItem { get; set; }
        public string RenderingProviderId { get; set; }

        /// <summary>The member's PAs; PAItem is the one on the line's date, else the latest.</summary>
        public List<PAItem> PAs { get; set; } = new List<PAItem>();
        /// <summary>
        /// Takes the first PA in list order that covers the service date. If none covers it, takes
        /// the PA with the latest EndDate, and null when there are no PAs.
        /// </summary>
        public PAItem PAItem { get { return PAs.Where(p => p.Covers(ServiceDate)).FirstOrDefault() ?? PAs.OrderBy(p => p.EndDate).LastOrDefault(); } }
        public bool HasPA { get { return PAs.Any(); } }
        /// <summary>
        /// PAItem may be a fallback PA that does not cover the date, hence the second check.
        /// </summary>
        public bool HasPAOnDate { get { return HasPA && PAItem.Covers(ServiceDate); } }
        /// <summary>
        /// Both lists read the chosen PAItem, its lines for this CPT and its details for this
        /// provider. Both are empty without PAs.
        /// </summary>
        List<PAItemLine> PALines { get { return HasPA ? PAItem.Lines.Where(l => l.CPT == CPT).ToList() : new List<PAItemLine>(); } }
        List<PAItemLine> PADetails { get { return HasPA ? PAItem.Details.Where(l => l.Provider == Provider).ToList() : new List<PAItemLine>(); } }
        public bool HasPALineCPT { get { return PALines.Any(); } }
        /// <summary>
        /// Null modifiers count as empty. The comparison uses the calculated rate's modifier, not
        /// the line's own Mod.
        /// </summary>
        public bool HasPALineModifier { get { return PALines.Any(l => (l.Modifier ?? "") == (CalculatedRate == null ? "" : CalculatedRate.Modifier ?? "")); } }
        public bool HasPADetailsProvider { get { return PADetails.Any(); } }
        public bool HasPADetailsCPT { get { return PADetails.Any(d => d.CPT == CPT); } }
        /// <summary>
        /// Needs a detail for this provider and CPT whose inclusive range holds the service date.
        /// </summary>
        public bool HasPADetailsOnDate { get { return PADetails.Any(d => d.CPT == CPT && d.StartDate <= ServiceDate && ServiceDate <= d.EndDate); } }
        public bool HasPAMultiplyLines { get { return PALines.Count > 1; } }
        /// <summary>
        /// Counts details for this CPT across all providers against the lines for this CPT, so 2
        /// details and 1 line give true.
        /// </summary>
        public bool HasPAMultiplyDetails { get { return HasPA && PAItem.Details.Count(d => d.CPT == CPT) > PALines.Count; } }
        public string PAError { get; set; }
        /// <summary>
        /// Set when two or more PAs cover the date, because PAItem then just takes the first.
        /// </summary>
        public string PAInternalError { get { return PAs.Count(p => p.Covers(ServiceDate)) > 1 ? "SEVERAL PA ON DATE" : null; } }

        public string ICD { get; set; }
        public string FirstICD { get { return ICD10.FirstOrDefault(); } }
        public string ICDText { get; set; }
        /// <summary>
        /// Returns at most the first 12 codes, which Prepare837p writes into its HI segment.
        /// </summary>
        public string[] ICDForBilling() { return ICD10.Take(12).ToArray(); }

        public string ClaimsInfo { get; set; }
        public string TellusStatus { get; set; }
        /// <summary>
        /// Returns the errors of the matched RA line with the highest ICN, or an empty list when no
        /// RA line is matched.
        /// </summary>
        public List<string> LastEOB { get { return RecentRALines.OrderBy(r => r.ICN).Select(r => r.Errors).LastOrDefault() ?? new List<string>(); } }
        public string LastEOBText { get { return string.Join(",", LastEOB); } }

        public float? Rate { get; set; }
        public string Mod { get; set; }
        public PayRate CalculatedRate { get; set; }
        /// <summary>
        /// Uses CalculatedRate, not the own Rate: 12.5 per unit times 4 units gives 50. It is 0
        /// without a calculated rate.
        /// </summary>
        public float ToBill { get { return CalculatedRate == null ? 0f : CalculatedRate.AmountPerUnit * Units; } }
        /// <summary>
        /// Sums the positive payments of the matched RA lines; zero and negative amounts are left
        /// out.
        /// </summary>
        public float Paid { get { return RecentRALines.Where(r => r.IsPaid).Sum(r => r.Paid); } }
        /// <summary>
        /// Negative when more was paid than ToBill.
        /// </summary>
        public float Own { get { return ToBill - Paid; } }
        public ServiceLineStatus Status { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Each read makes a new key, so compare keys with Equals, not by reference.
        /// </summary>
        public ServiceLineKey Key { get { return new ServiceLineKey { Provider = Provider, Medicaid = Medicaid, Date = ServiceDate }; } }
        public long? LastPaidICN { get; set; }

        /// <summary>RA lines of the member, provider and date, loaded on demand.</summary>
        public List<RALine> RALines { get; set; }
        /// <summary>RA lines that the remittance matched to this line.</summary>
        public List<RALine> RecentRALines { get; set; } = new List<RALine>();
        public ServicePlan ServicePlan { get; set; }
        /// <summary>
        /// Each read returns a new list, so adding to or removing from it does not change
        /// ServicePlan.
        /// </summary>
        public List<PlanItem> DailyPlan { get { return ServicePlan == null ? new List<PlanItem>() : ServicePlan.Items.Values.SelectMany(x => x).ToList(); } }

        /// <summary>
        /// A shallow copy: the copy shares PAs, ICD10, the RA line lists, Eligibility and
        /// ServicePlan with the original.
        /// </summary>
        public ServiceLine Copy() { return (ServiceLine)MemberwiseClone(); }
    }

    public class ServiceLineFilter
    {
        public List<string> Medicaids { get; set; }
        public List<string> Providers { get; set; }
        public string Label { get; set; }
        public List<string> Errors { get; set; }
        public bool SkipWithPA { get; set; }
        public bool SkipWithoutPA { get; set; }
        public bool SkipApprovedICD { get; set; }
        public bool SkipNotApprovedICD { get; set; }
        public bool SkipWithoutICD { get; set; }
        public bool SkipPaid { get; set; }
        public ServiceLineStatus.Types LineStatus { get; set; }
        public string Name { get; set; }
        public string DB { get; set; }
        public bool ExceptDB { get; set; }
        public HashSet<int> ServiceLineIds { get; set; }
    }

    public class ServiceLineGroup
    {
        public string Provider { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<ServiceLine> Lines { get; set; }
        public int TotalCount { get; set; }
        public float TotalPaid { get; set; }
        public float TotalToBill { get; set; }
        public float TotalOwn { get; set; }
        public float AverageToBill { get; set; }
        public float DifferenceToBill { get; set; }
    }

    public class ServiceProvider
    {
        public string Id { get; set; }

        public static readonly string[] DBNames = { "PSS", "HDM", "HDM_AH", "TELBELIA", "TELBELIA_AH", "TELBELIA_CHI", "TELBELIA_GLOBAL", "SELRABEX" };
        /// <summary>
        /// Turns a code into its display name by replacing underscores, so A_B becomes A B.
        /// </summary>
        public static string DBName(string code) { return code.Replace('_', ' '); }

        static Dictionary<string, ServiceProvider> all_;
        public static Dictionary<string, ServiceProvider> All
        {
            get
            {
                // Loaded on the first read and reused after that. ToDictionary throws if two rows
                // share an id.
                return all_ ?? (all_ = Adapt.Query(Adapt.Open, "SELECT * FROM service_provider ORDER BY id",
                    r => new ServiceProvider { Id = r.Get<string>("id") })
                    .ToDictionary(p => p.Id));
            }
        }
    }

    public class PAProvider
    {
        public int Id { get; set; }
        public string PANumber { get; set; }
        public string Medicaid { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Ref { get; set; }
        public string ProviderName { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        /// <summary>Tables of the PA: a header row, then a row each.</summary>
        public List<string[]> ProceduresInfo { get; set; }
        public List<string[]> ProvidersInfo { get; set; }
        public List<string[]> CPTInfo { get; set; }
        public List<string[]> DiagnosisInfo { get; set; }
    }

    public class MemberLockInProvider
    {
        public string MemberId { get; set; }
        public DateTime StartDate { get; set; }
        public string REF { get; set; }
    }
}
