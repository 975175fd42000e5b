/*
 * Reads MMIS credentials from the database and writes 837P claim files. Prepare837p builds the
 * transaction set segments first, so the SE count is known. It then wraps them in ISA/GS and
 * GE/IEA envelopes keyed by the package id and writes the file under the configured claims folder.
 * Lines are grouped by provider into billing-provider HL levels. Each line becomes a subscriber HL
 * level with one claim and one service line.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using CMN;
using TELBELIA.DomainModel.Billing;

namespace Billing
{
    public class MMISCredential
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string SecretCode { get; set; }
        public string ProviderId { get; set; }
    }

    public static class Engine
    {
        /// <summary>The MMIS logins of the cloud or the local site.</summary>
        public static List<MMISCredential> GetMMISPasswords(bool cloud)
        {
            // The cloud flag is passed as @p0, and each row maps four columns to a credential.
            return Adapt.Query(Adapt.Open, "SELECT * FROM mmis_credential WHERE cloud = @p0", r => new MMISCredential
            {
                Login = r.Get<string>("login"), Password = r.Get<string>("password"),
                SecretCode = r.Get<string>("secret_code"), ProviderId = r.Get<string>("provider_id")
            }, cloud);
        }

        /// <summary>
        /// Writes the lines as an X12 837P file into the claims folder and returns its path: original claims
        /// (frequency 1), or for Void (8) and Adjust (7) claims that refer to the line's LastPaidICN.
        /// test marks the interchange as a test (ISA15 T), acknowledgment asks for a TA1 (ISA14).
        /// </summary>
        public static string Prepare837p(ServiceLine[] lines, int packageId, ClaimType type, bool test, bool acknowledgment)
        {
            // One timestamp feeds BHT, ISA and GS, so all three carry the same date and time.
            var now = DateTime.Now;
            // ISA13 needs nine digits, so package 42 gives 000000042. GS and GE use the unpadded
            // id.
            string control = packageId.ToString("D9");
            // This is the claim frequency code, the third part of CLM05: Void gives 8, Adjust
            // gives 7, and any other type gives 1.
            string frequency = type == ClaimType.Void ? "8" : type == ClaimType.Adjust ? "7" : "1";
            var st = new List<string>();
            st.Add("ST*837*0001*005010X222A1");
            st.Add(string.Format("BHT*0019*00*{0}*{1:yyyyMMdd}*{1:HHmm}*CH", packageId, now));
            st.Add("NM1*41*2*TELBELIA*****46*TELBELIA");
            st.Add("PER*IC*BILLING*TE*0000000000");
            st.Add("NM1*40*2*MEDICAID*****46*MEDICAID");
            int hl = 0;
            // GroupBy keeps providers in the order of their first line, and HL numbers keep
            // running across groups. Two providers with two lines each get 1, 2, 3 and then 4, 5,
            // 6, with the lines pointing at parent 1 or 4.
            foreach (var provider in lines.GroupBy(l => l.Provider))
            {
                int parent = ++hl;
                st.Add(string.Format("HL*{0}**20*1", parent));
                st.Add(string.Format("NM1*85*2*{0}*****XX*{0}", provider.Key));
                foreach (var l in provider)
                {
                    // Eligibility and its names are dereferenced without a check, so every line
                    // needs them set.
                    var e = l.Eligibility;
                    st.Add(string.Format("HL*{0}*{1}*22*0", ++hl, parent));
                    st.Add("SBR*P*18*******MC");
                    st.Add(string.Format("NM1*IL*1*{0}*{1}****MI*{2}", e.LastName.Trim(), e.FirstName.Trim(), e.Member));
                    st.Add(string.Format("DMG*D8*{0:yyyyMMdd}*{1}", e.DOB, e.Sex));
                    st.Add("NM1*PR*2*MEDICAID*****PI*MEDICAID");
                    st.Add(string.Format("CLM*{0}*{1:0.00}***11:B:{2}*Y*A*Y*Y", l.Id, l.ToBill, frequency));
                    // Void and Adjust claims name the claim they replace in REF*F8. A null
                    // LastPaidICN leaves the value empty.
                    if (type != ClaimType.Primary)
                        st.Add(string.Format("REF*F8*{0}", l.LastPaidICN));
                    if (l.PAItem != null)
                        st.Add(string.Format("REF*G1*{0}", l.PAItem.PA));
                    if (!string.IsNullOrEmpty(l.LockInREF))
                        st.Add(string.Format("REF*9F*{0}", l.LockInREF));
                    var icd = l.ICDForBilling();
                    if (icd.Any())
                        st.Add("HI*" + string.Join("*", icd.Select((c, i) => (i == 0 ? "ABK:" : "ABF:") + c.Replace(".", ""))));
                    if (l.LockInItem != null)
                        st.Add(string.Format("NM1*DN*1*{0}*****XX*{1}", l.LockInItem.Name, l.LockInItem.NPI));
                    st.Add("LX*1");
                    // A missing or empty calculated modifier gives HC:code alone, while modifier M
                    // gives HC:code:M.
                    string modifier = l.CalculatedRate == null || string.IsNullOrEmpty(l.CalculatedRate.Modifier) ? "" : ":" + l.CalculatedRate.Modifier;
                    st.Add(string.Format("SV1*HC:{0}{1}*{2:0.00}*UN*{3}***1", l.CPT, modifier, l.ToBill, l.Units));
                    st.Add(string.Format("DTP*472*D8*{0:yyyyMMdd}", l.ServiceDate));
                }
            }
            // SE counts every segment from ST through SE. st holds all of them except SE, hence
            // the +1: 20 segments in st give SE*20+1, that is SE*21.
            st.Add(string.Format("SE*{0}*0001", st.Count + 1));

            var all = new List<string>();
            // Sender and receiver are padded to 15 characters for the fixed-width ISA. ISA14 asks
            // for a TA1 when acknowledgment is set, and ISA15 marks the file as test (T) or
            // production (P).
            all.Add(string.Format("ISA*00*          *00*          *ZZ*{0,-15}*ZZ*{1,-15}*{2:yyMMdd}*{2:HHmm}*^*00501*{3}*{4}*{5}*:",
                "TELBELIA", "MEDICAID", now, control, acknowledgment ? "1" : "0", test ? "T" : "P"));
            all.Add(string.Format("GS*HC*TELBELIA*MEDICAID*{0:yyyyMMdd}*{0:HHmm}*{1}*X*005010X222A1", now, packageId));
            all.AddRange(st);
            all.Add(string.Format("GE*1*{0}", packageId));
            all.Add(string.Format("IEA*1*{0}", control));

            // Each package gets its own folder: the Adjust package 42 goes to
            // ClaimsFolder/adjust42. Without the setting, the folder is claims, resolved against
            // the working directory.
            string folder = Path.Combine(ConfigurationManager.AppSettings["ClaimsFolder"] ?? "claims", type.ToString().ToLower() + packageId);
            Directory.CreateDirectory(folder);
            string path = Path.GetFullPath(Path.Combine(folder, string.Format("837P_{0}.txt", packageId)));
            // Every segment ends in ~ and a newline, the last one too.
            File.WriteAllText(path, string.Join("~\n", all) + "~\n");
            return path;
        }
    }
}
