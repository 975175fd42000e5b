/*
 * Records claim packages, holds the data of a claiming task and renders one claim as a single XML
 * element string. Create inserts a claim_package row with the type's enum name as text and returns
 * the id that RETURNING hands back. CreateClaim turns its arguments into attributes of a Claim
 * element, writing an empty string for each optional value that is left null.
 */
using System.Xml.Linq;
using CMN;

namespace Claiming
{
    /// <summary>A package of claims sent together: a row of claim_package.</summary>
    public class ClaimPackage
    {
        public enum Types { New, Adjust, Void }

        public static int Create(Types type)
        {
            // ExecuteScalar's result is unboxed straight to int, so the id column must come back
            // as a 32-bit integer.
            using (var cmd = Adapt.Command(Adapt.Open, null, "INSERT INTO claim_package (type) VALUES (@p0) RETURNING id", type.ToString()))
                return (int)cmd.ExecuteScalar();
        }
    }

    /// <summary>A queued claiming task.</summary>
    public class CTask
    {
        public enum Types { Claim }

        public string Provider { get; set; }
        public int Sort { get; set; }
        public DTime CreateTime { get; set; }
        public string Medicaid { get; set; }
        public DTime ServiceDate { get; set; }
        public string Text { get; set; }
        public Types Type { get; set; }
        public int ServiceLineId { get; set; }
    }
}

namespace Billing
{
    /// <summary>One claim as XML.</summary>
    public class CreateClaim
    {
        public string XML { get; private set; }

        public CreateClaim(string pa, string member, string lastName, string firstName, float amount, string lockInRef,
            string billingProvider, string renderingProvider, string referringRef, DTime dob, DTime from, DTime to,
            string modifier, string cpt, string sex, string[] icd, uint units)
        {
            // Dates are written with no separator, as yyyyMMdd, and the ICD codes are joined with
            // commas, so {"F20.9","I10"} becomes "F20.9,I10". Member, the names, both providers
            // and cpt get no default, and XAttribute rejects a null value.
            XML = new XElement("Claim", new XAttribute("PA", pa ?? ""), new XAttribute("Member", member),
                new XAttribute("LastName", lastName), new XAttribute("FirstName", firstName), new XAttribute("Amount", amount),
                new XAttribute("LockInREF", lockInRef ?? ""), new XAttribute("BillingProvider", billingProvider),
                new XAttribute("RenderingProvider", renderingProvider), new XAttribute("ReferringREF", referringRef ?? ""),
                new XAttribute("DOB", DTime.ToyyyyMMdd(dob, "")), new XAttribute("From", DTime.ToyyyyMMdd(from, "")),
                new XAttribute("To", DTime.ToyyyyMMdd(to, "")), new XAttribute("Modifier", modifier ?? ""), new XAttribute("CPT", cpt),
                new XAttribute("Sex", sex ?? ""), new XAttribute("ICD", string.Join(",", icd)), new XAttribute("Units", units)).ToString();
        }
    }
}
