using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using Microsoft.SharePoint.ApplicationRuntime;
using Microsoft.SharePoint;
using DORDAREN.FastSPWeb.Core;

namespace DORDAREN.FastSPWeb 
{
    /// <summary>
    /// This derives from SPHttpApplication so SharePoint's own application handling remains in
    /// place.
    /// </summary>
    public class Global : SPHttpApplication
    {
        /// <summary>
        /// Starts the Application
        /// </summary>
        protected void Application_Start(object sender, EventArgs e)
        {
            // The global queue is created once at startup, before any request can reach
            // GlobalSPWebThreadWorkerQueue.
            FastSPWebThreadWorkerQueue.Create(2);
        }

        /// <summary>
        /// Starts the Session
        /// </summary>
        protected void Session_Start(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Starts the Request
        /// </summary>
        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Handles errors
        /// </summary>
        protected void Application_Error(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs as the session end
        /// </summary>
        protected void Session_End(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Ends the app
        /// </summary>
        protected void Application_End(object sender, EventArgs e)
        {
            // This disposes the queue created in Application_Start and relies on that Create call
            // having run.
            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.Dispose();
        }
    }
}
