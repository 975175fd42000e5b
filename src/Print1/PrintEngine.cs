/*
 * Prints a Document's prepared pages through a PrintDocument, with a preview, a print dialog,
 * optional JPEG output of each page and optional 180° turning of chosen pages. BeginPrint resets
 * the page counter. Each PrintPage event switches the Graphics to inches, lays the Document out
 * again inside the margins and advances the 1-based counter. It then draws that page directly,
 * into a bitmap kept for saving, or into a bitmap that is turned and drawn back. PrintCurrentPage
 * sets HasMorePages while prepared pages remain, and the kept images are written after the last
 * page.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Print1
{
    public class PrintEngine
    {

        public bool PrintToImage = false;
        public string ImagePrefixe = null;
        public string ImageSavePath = null;

        /// <summary>
        /// This counts the pages handled in the current job; after the increment in PrintPage it is
        /// the 1-based number of the page being drawn.
        /// </summary>
        protected int currentPage_ = 0;
        protected Document source_ = null;
        protected System.Drawing.Printing.PrintDocument doc_
            = new System.Drawing.Printing.PrintDocument();

        protected PrintPreviewDialog preview_ = new PrintPreviewDialog();
        protected PrintDialog dialog_ = new PrintDialog();


        /// <summary>
        /// These are 1-based page numbers printed upside down; preview and image output draw them
        /// normally.
        /// </summary>
        public List<int> RotatedPages = new List<int>();
        List<Bitmap> images_ = new List<Bitmap>();

        public PrintEngine()
        {

        }
        protected RectangleF page = new RectangleF();
        public bool Landscape
        {
            get { return doc_.DefaultPageSettings.Landscape; }
            set { doc_.DefaultPageSettings.Landscape = value; }
        }
        public System.Drawing.Printing.Duplex Duplex
        {
            get { return doc_.DefaultPageSettings.PrinterSettings.Duplex; }
            set { doc_.DefaultPageSettings.PrinterSettings.Duplex = value; }
        }
        public PrintEngine(Document source)
        {
            source_ = source;
            dialog_.Document = doc_;
            preview_.Document = doc_;
            doc_.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(doc__PrintPage);

            doc_.BeginPrint += new System.Drawing.Printing.PrintEventHandler(doc__BeginPrint);
            doc_.EndPrint += new System.Drawing.Printing.PrintEventHandler(doc__EndPrint);

            dialog_.PrinterSettings.PrintToFile = false;

            // Margins are in hundredths of an inch, so 50 leaves half an inch on each side.
            doc_.DefaultPageSettings.Margins.Left = 50;
            doc_.DefaultPageSettings.Margins.Top = 50;
            doc_.DefaultPageSettings.Margins.Right = 50;
            doc_.DefaultPageSettings.Margins.Bottom = 50;

        }


        public virtual void BeforeEndPrint() { }
        void doc__EndPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            // BeforeEndPrint runs only for real print jobs, not when a preview finishes.
            if (!doc_.PrintController.IsPreview)
            {
                BeforeEndPrint();
            }
        }

        void doc__BeginPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            currentPage_ = 0;
        }
        void doc__PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {

            System.Drawing.Graphics g = e.Graphics;
            g.PageUnit = System.Drawing.GraphicsUnit.Inch;

            // MarginBounds is in hundredths of an inch while the Graphics now draws in inches,
            // hence the division: a left margin of 50 becomes 0.5.
            page = new System.Drawing.RectangleF(
                (float)(e.MarginBounds.Left) / 100, (float)(e.MarginBounds.Top) / 100,
                (float)(e.MarginBounds.Width) / 100, (float)(e.MarginBounds.Height) / 100);



            source_.PreparePrintPages(g, page);
            currentPage_++;


            if (PrintToImage && !doc_.PrintController.IsPreview)
            {
                if (currentPage_ == 1)
                {
                    images_.Clear();


                }
                // The file dialog appears only on the first page and only when the path or prefix
                // is missing. If it is cancelled, both stay null, nothing is drawn below and
                // HasMorePages stays false, so the job ends after this page.
                if (currentPage_ == 1 && (ImageSavePath == null || ImagePrefixe == null))
                {
                    SaveFileDialog d = new SaveFileDialog();

                    d.Filter = "JPEG Images | *.jpg";
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(d.FileName);
                        ImageSavePath = fi.Directory.FullName;
                        ImagePrefixe = fi.Name.Replace(".jpg", "");



                    }

                }
                if (ImageSavePath != null && ImagePrefixe != null)
                {
                    // The bitmap has one pixel per hundredth of an inch of the page and is set to
                    // 100 dpi, so inch drawing maps exactly: an 850×1100 page gives an 8.5×11 inch
                    // image.
                    Bitmap img = new Bitmap(e.PageBounds.Width, e.PageBounds.Height, e.Graphics);
                    img.SetResolution(100, 100);



                    Graphics gr = Graphics.FromImage(img);
                    gr.PageUnit = System.Drawing.GraphicsUnit.Inch;
                    gr.Clear(System.Drawing.Color.White);
                    PrintPage(e, gr);
                    gr.Dispose();

                    images_.Add(img);
                }
            }
            else
                if (RotatedPages.Contains(currentPage_) && !doc_.PrintController.IsPreview)
            {
                Bitmap img = new Bitmap(e.PageBounds.Width, e.PageBounds.Height, e.Graphics);
                img.SetResolution(100, 100);
                Graphics gr = Graphics.FromImage(img);
                gr.PageUnit = System.Drawing.GraphicsUnit.Inch;
                gr.Clear(System.Drawing.Color.White);

                PrintPage(e, gr);

                img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                // The destination size in inches is pixels over dpi, for example 850/100 = 8.5, so
                // the turned image covers the whole page.
                RectangleF destr = new RectangleF(0, 0, img.Width / img.HorizontalResolution, img.Height / img.VerticalResolution);
                RectangleF src = new RectangleF(0, 0, img.Width, img.Height);
                e.Graphics.DrawImage(img, destr, src, GraphicsUnit.Pixel);
                e.Graphics.Flush();
                gr.Dispose();
                img.Dispose();

            }

            else
            {
                PrintPage(e, e.Graphics);

            }
            if (!e.HasMorePages)
            {
                if (PrintToImage && !doc_.PrintController.IsPreview)
                {
                    if (images_.Count > 0)
                    {
                        for (int i = 0; i < images_.Count; i++)
                        {
                            // A single image is saved as prefix.jpg; several images become
                            // prefix_page_1.jpg, prefix_page_2.jpg and so on.
                            images_[i].Save(System.IO.Path.Combine(ImageSavePath, ImagePrefixe + (images_.Count == 1 ? "" : "_page_" + (i + 1).ToString()) + ".jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                            images_[i].Dispose();
                        }
                        images_.Clear();

                    }
                }
            }





        }
        /// <summary>
        /// An override that does not call PrintCurrentPage never sets HasMorePages, so only one
        /// page prints.
        /// </summary>
        public virtual void PrintPage(System.Drawing.Printing.PrintPageEventArgs e, Graphics g)
        {
            PrintCurrentPage(e, g);
        }

        public void PrintCurrentPage(System.Drawing.Printing.PrintPageEventArgs e, Graphics g)
        {
            if (PrintCurrentPage(g))
            {
                // With 3 prepared pages, after page 2 the test 2 <= 2 asks for more pages, and
                // after page 3 it stops.
                if (currentPage_ <= source_.PrintPages.Count - 1)
                {
                    e.HasMorePages = true;
                }
            }
        }
        public bool PrintCurrentPage(Graphics g)
        {
            if (currentPage_ <= source_.PrintPages.Count)
            {
                source_.PrintPages[currentPage_ - 1].Print(g);

                return true;
            }
            return false;
        }
        public void Preview()
        {
            // Prepared pages are dropped before the dialog opens; each PrintPage event lays them
            // out again with the preview's Graphics.
            source_.ClearPrintPages();
            preview_.WindowState = FormWindowState.Maximized;
            preview_.ShowDialog();
        }


    }
}
