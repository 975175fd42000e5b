/*
 * Holds a document's logical pages and lays them out into prepared print pages on request. AddPage
 * appends to Pages. PreparePrintPages lays out each page once against the given bounds and keeps
 * the result. Later calls do nothing until ClearPrintPages drops that result.
 */
using System.Collections.Generic;

namespace StaffPrint
{
    /// <summary>
    /// 定义打印文档的类
    /// </summary>
    public class Document
    {
        public Document ()
        {
        }

        public List<PreparedPrint.Page> PrintPages
        {
            get
            {
                // Before layout this returns a new empty list on each access, so items added to it
                // are not kept.
                return printPages_ != null ? printPages_ : new List<PreparedPrint.Page>();
            }
        }
        
        public void ClearPrintPages()
        {
            // Clearing the cache forces the next PreparePrintPages to lay out every page again.
            printPages_ = null;
            splitPages_ = null;
        }

        /// <summary>
        /// 排版得到 PrintPages
        /// </summary>
        /// <param name="gr"></param>
        /// <param name="bounds"></param>
        public void PreparePrintPages(System.Drawing.Graphics gr, System.Drawing.RectangleF bounds)
        {
            // If pages were already prepared, the new bounds are ignored; call ClearPrintPages
            // first to re-lay out.
            if (printPages_ == null)
            {
                printPages_ = new List<PreparedPrint.Page>();
                foreach (Page p in pages_)
                {
                    // Bounds are assigned before PrintPage so that page's layout uses them.
                    p.Bounds = bounds;
                    PreparedPrint.Page pp = p.PrintPage(gr);
                    printPages_.Add(pp);
                }
            }
        }
        private List<PreparedPrint.Page> printPages_ = null;
        /// <summary>
        /// In this code splitPages_ is only reset to null, never filled.
        /// </summary>
        private List<Page> splitPages_ = null;

        public List<Page> Pages { get { return pages_; } }
        public Page AddPage()
        {
            Page p = new Page();
            pages_.Add(p);
            return p;
        }

        private List<Page> pages_ = new List<Page>();
    }
}
