using System;
using System.Web;
using DORDAREN.FastSPWeb.Core;
using Microsoft.SharePoint.ApplicationRuntime;

namespace DORDAREN.FastSPWeb
{
    public class Global : SPHttpApplication
    {
        protected void Application_Start(Object sender, EventArgs e)
        {

            FastSPWebThreadWorkerQueue.Create(2);
        }

        protected void Session_Start(Object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(Object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {

        }

        protected void Application_Error(Object sender, EventArgs e)
        {

        }

        protected void Session_End(Object sender, EventArgs e)
        {

        }

        protected void Application_End(Object sender, EventArgs e)
        {
            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.Dispose();
        }
    }
}
