/*
 * Swaps the global.asax of every IIS zone of the web application when the feature is activated and
 * restores it when the feature is deactivated. Activation copies the feature's own global.asax
 * from the FEATURES template folder over the zone's file. Before that, it saves the existing file
 * as global.asax_FastSPWeb unless that backup already exists, so a repeated activation never
 * replaces the saved original. Deactivation copies the backup back over global.asax. Install and
 * uninstall do nothing.
 */
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
namespace DORDAREN.FastSPWeb.SP2007.FeatureReceiver
{
    public class FastSPWebFeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The feature's parent must be a web application, as the cast and the loop over its
            // IIS settings require.
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            foreach (SPUrlZone urlZone in webApp.IisSettings.Keys)
            {
                SPIisSettings iisSettings = webApp.IisSettings[urlZone];
                string strSource =
                    string.Format("{0}\\FEATURES\\{1}\\", SPUtility.GetGenericSetupPath("Template"),
                                  "\\DORDAREN.FastSPWeb.2007.GlobalAsax");
                string strDestination = iisSettings.Path.ToString();
                if (!File.Exists(Path.Combine(strDestination, "global.asax_FastSPWeb")))
                    File.Copy(Path.Combine(strDestination, "global.asax"),
                              Path.Combine(strDestination, "global.asax_FastSPWeb"), true);
                File.Copy(Path.Combine(strSource, "global.asax"), Path.Combine(strDestination, "global.asax"), true);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            foreach (SPUrlZone urlZone in webApp.IisSettings.Keys)
            {
                SPIisSettings iisSettings = webApp.IisSettings[urlZone];
                string strDestination = iisSettings.Path.ToString();
                // The backup stays in place after the restore, so a later activation finds it and
                // does not take a new one.
                File.Copy(Path.Combine(strDestination, "global.asax_FastSPWeb"),
                          Path.Combine(strDestination, "global.asax"), true);
            }
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
