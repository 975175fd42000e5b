/*
 * Looks up one icd10 row by exact code through Adapt.Open and returns null when the code is
 * absent. Url escapes the code into a search link's query string.
 */
using System;
using System.Linq;
using CMN;

namespace TELBELIA.Persistence.Common
{
    public class ICD10
    {
        public string Code { get; set; }
        public string Url { get { return "https://www.icd10data.com/search?s=" + Uri.EscapeDataString(Code); } }
    }

    public class ICD10Facade
    {
        public static ICD10 Get(string code)
        {
            return Adapt.Query(Adapt.Open, "SELECT * FROM icd10 WHERE code = @p0",
                r => new ICD10 { Code = r.Get<string>("code") }, code).FirstOrDefault();
        }
    }
}
