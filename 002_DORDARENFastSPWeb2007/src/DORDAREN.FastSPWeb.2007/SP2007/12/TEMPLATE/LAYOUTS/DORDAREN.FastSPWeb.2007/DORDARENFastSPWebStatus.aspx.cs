/*
 * Code-behind of an administration page that shows the state of the shared worker queue and its
 * caches and lets a site administrator tune two settings. OnLoad redirects non-administrators to
 * the access denied page before the base load runs. CreateChildControls reads the global queue:
 * the counts of cached webs, queued tasks, waiting clients and worker threads by state. Then,
 * under each cache dictionary's lock, it adds one list line per cache with its free and total
 * copies. Button1 sets the starting copy limit for new elevated web pools, and Button2 asks the
 * queue to start a number of threads.
 */
using System;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using DORDAREN.FastSPWeb.Core;

namespace DORDAREN.FastSPWeb.SP2007._12.TEMPLATE.LAYOUTS
{
    /// <summary>
    /// Displays the cache and worker thread status.
    /// </summary>
    public class DORDARENFastSPWebStatus : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        /// <summary>
        /// These protected fields are bound by ID to the controls declared in the page markup. Only
        /// the labels, text boxes and list boxes are used in this code.
        /// </summary>
        protected HtmlForm form1;
        protected Table MainTable;
        protected TableCell TableCell1;
        protected Table CountersTable;
        protected TableHeaderCell TableHeaderCell1;
        protected TableHeaderCell TableHeaderCell2;
        protected TableHeaderCell TableHeaderCell3;
        protected TableHeaderCell TableHeaderCell4;
        protected TableHeaderCell TableHeaderCell8;
        protected TableCell TableCell2;
        protected Label Label1;
        protected TableCell TableCell3;
        protected Label Label2;
        protected TableCell TableCell4;
        protected Label Label4;
        protected TableCell TableCell12;
        protected Label ux_NumOfStartedThreads;
        protected TableCell TableCell5;
        protected Label ux_NumOfRunningThreads;
        protected TableCell TableCell6;
        protected Table Table1;
        protected TableHeaderCell TableHeaderCell5;
        protected TableCell TableCell7;
        protected ListBox CachedWebObjects;
        protected TableCell TableCell8;
        protected Table Table2;
        protected TableHeaderCell TableHeaderCell6;
        protected TableCell TableCell9;
        protected ListBox CachedListsObjects;
        protected TableCell TableCell10;
        protected Table Table3;
        protected TableHeaderCell TableHeaderCell7;
        protected TableCell TableCell11;
        protected ListBox CachedListCollectionObjects;
        protected TextBox TextBox1;
        protected Button Button1;
        protected TextBox TextBox2;
        protected Button Button2;
        protected Panel Panel1;

        #region Page presentation

        /// <summary>
        /// Disables anonymous access for this page.
        /// </summary>
        protected override bool AllowAnonymousAccess
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returning false tells the base page that a current web is required, which OnLoad relies
        /// on through SPContext.Current.Web.
        /// </summary>
        protected override bool AllowNullWeb
        {
            get
            {
                return false;
            }
        }

        #endregion
        #region Page code-behind

        /// <summary>
        /// Redirects users who are not site administrators
        /// to the access denied page.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Only site administrators pass. Everyone else is redirected to AccessDenied.aspx,
            // relative to the layouts folder.
            if(!SPContext.Current.Web.CurrentUser.IsSiteAdmin)
                SPUtility.Redirect("AccessDenied.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage, System.Web.HttpContext.Current); 
            base.OnLoad(e);
        }


        protected override void CreateChildControls()
        {
            // With no global queue, nothing is filled and base.CreateChildControls is not called,
            // so the controls keep their markup values.
            if(FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue != null)
            {
                if (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary != null)
                    Label1.Text = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Count.ToString();
                if (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.taskQ != null)
                    Label2.Text = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.taskQ.Count.ToString();
                Label4.Text = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WaitingForThread.ToString();
                // Workers in WaitSleepJoin are shown as started and those in Running as running.
                // ThreadState is compared for equality, so a thread in any other or combined state
                // is counted in neither.
                ux_NumOfStartedThreads.Text = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.workers.Count(a => a.ThreadState == System.Threading.ThreadState.WaitSleepJoin).ToString();
                ux_NumOfRunningThreads.Text = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.workers.Count(a => a.ThreadState == System.Threading.ThreadState.Running).ToString();
                // TextBox1 and TextBox2 show the current values that Button1 and Button2 act on.
                TextBox1.Text = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfElevatedWeb.ToString();
                TextBox2.Text = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.StartedThreads.ToString();

                // Enumeration runs under the same dictionary lock the refill and collector threads
                // take, so the dictionary does not change during the loop. A refill round that is
                // opening copies delays the page until that round ends.
                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary)
                {
                    foreach (var item in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Values)
                    {
                        int freeItems = item.Count(a => a.Free);
                        int totalItems = item.Count();
                        
                        // Example line: a pool with 3 copies, 2 of them free, shows "#2 free, of
                        // total#3, WebID = " followed by the web's Guid.
                        CachedWebObjects.Items.Add(new ListItem("#" + freeItems + " free, of total#" + totalItems + ", WebID = " + item.WebGuid.ToString()));
                    }
                }

                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary)
                {
                    // Null entries are skipped here and in the lists cache below. Each line here
                    // shows the cache's ListGuid.
                    foreach (var item in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Values.Where(a => a != null))
                    {
                        int freeItems = item.Count(a => a.Free);
                        int totalItems = item.Count();
                        CachedListCollectionObjects.Items.Add(new ListItem("#" + freeItems + " free, of total#" + totalItems + ", WebID = " + item.ListGuid.ToString()));
                    }
                }

                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ListsCacheDictionary)
                {
                    foreach (var item in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ListsCacheDictionary.Values.Where(a => a != null))
                    {
                        int freeItems = item.Count(a => a.Free);
                        int totalItems = item.Count();
                        CachedListsObjects.Items.Add(new ListItem("#" + freeItems + " free, of total#" + totalItems + ", WebID = " + item.WebGuid.ToString()));
                    }
                }

                base.CreateChildControls();
            }
        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            // Convert.ToInt32 throws FormatException on non-numeric text. The new value is used
            // only when a pool without a user token is created; existing pools keep the target the
            // refill loop manages.
            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfElevatedWeb = Convert.ToInt32(TextBox1.Text);
        }

        protected void Button2_Click(object sender, EventArgs e)
        {
            // After the threads start, the box is refreshed with the queue's StartedThreads count.
            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.StartThreads(Convert.ToInt32(TextBox2.Text));
            TextBox2.Text = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.StartedThreads.ToString();
        }

        #endregion
    }
}
