 /*
  * Collects asset inventory from the console connector and packages it as a zip under the reports
  * directory's PhoneHome folder. Execute stops early when no instance ID is set or no assets are
  * persisted. Otherwise it writes one XML file per inventory type listed in the AssetInventory app
  * setting into a dated working folder, zips that folder's files and deletes the folder. A failure
  * on one inventory type is logged and skipped. A failure while creating the folders, zipping or
  * cleaning up is logged by the outer handler and ends the run.
  */
 using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.SharedLibrary;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Jobs.JobBases;
using Torritix.Services.Ph.Ome.Persistence;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Torritix.Services.PHome.Jobs
{
    [Serializable]
   public class CollectAssetInventoryJob :ProcessExceuctionJobBase
    {
       private static Logger myLogger = Logger.GetInstance();
       private string jobName = "CollectAssetInventoryJob";
       private string jobDescription = "Updates the list of assets we are aware of";
       private int DefaultTimeout = (Settings.GetInstance().DiagnosticTimeout)*minute;

        public CollectAssetInventoryJob()
        {

        }
       public override string GetName()
        {
            return jobName;
        }

       public override string GetDescription()
        {
            return jobDescription;
        }

       public override void Execute()
       {
           myLogger.LogEvent(GetType().Name, LogLevel.Information, "Start collecting asset inventory from OME...");
           if (String.IsNullOrEmpty(Settings.GetInstance().ID))
           {
               myLogger.LogEvent(GetType().Name, LogLevel.Information, "Exiting Asset Inventory collection as Instance ID is Null");
               return;
           }

            // Nothing is collected, and no folder is created, when the persisted asset count is
            // zero.
            if (PersistenceManager.GetInstance().Count<Objects.Persistable.Asset>() <= 0)
            {
                myLogger.LogEvent(GetType().Name, LogLevel.Information, "Exiting Asset Inventory collection as no devices are discovered");
                return;
            }
           // The en-US culture keeps the stamp as two-digit month, two-digit day and four-digit
           // year whatever the machine culture, so every run on the same day reuses the same
           // folder and zip names.
           string date = DateTime.Now.ToString("MMddyyyy", CultureInfo.GetCultureInfo("en-US"));
           string fileName = String.Format("OME_{0}_{1}", Settings.GetInstance().ID, date);
           string reportsdir = Settings.GetInstance().ReportsDir + "PhoneHome";
           string filepath = PathCombine(Settings.GetInstance().ReportsDir + "PhoneHome", fileName);
           string assetInventoryList = ConfigurationManager.AppSettings["AssetInventory"];
           // Entries are separated by '|' and each must be an integer value of InventoryType; a
           // setting of "1|3" makes the loop below ask the connector for two inventories.
           List<string> list = assetInventoryList.Split('|').ToList();
           try
           {
               //Directory create only if does not exist
               if (!Directory.Exists(reportsdir))
               {
                   Directory.CreateDirectory(reportsdir);
               }
               if (!Directory.Exists(filepath))
               {
                   Directory.CreateDirectory(filepath);
               }

               //Start Asset Inventory Collection and write into file
               //Connector to perform Task...
               Torritix.Services.Ph.Ome.ConnectorManager.IConnector aConnector = Torritix.Services.Ph.Ome.ConnectorManager.ConsoleConnector.Connector;

               foreach (string item in list)
               {

                    try
                    {
                        // A non-numeric entry makes Convert.ToInt32 throw, and the catch below
                        // logs it and moves on to the next entry. A number that is not a defined
                        // InventoryType still casts, and its file is then named after the number.
                        InventoryType inventoryType = (InventoryType)(Convert.ToInt32(item));
                        var inventory = aConnector.GetInventory(inventoryType);
                        // Each type gets its own file named after the enum value plus .xml, and
                        // WriteAllText replaces any file of that name left in the folder by an
                        // earlier run.
                        File.WriteAllText(Path.Combine(filepath, inventoryType + ".xml"), inventory);
                    }
                    catch (Exception ex)
                    {
                        myLogger.LogEvent(GetType().Name, LogLevel.Error, String.Format("Some error occured while getting inventory for {0} : {1}. Continuing with next inventory", item, ex.Message));
                    }

               }
               myLogger.LogEvent(GetType().Name, LogLevel.Information, "Done collecting asset inventory from OME...");

               //--compress to zip file
               myLogger.LogEvent(GetType().Name, LogLevel.Information, "Start compressing asset inventory data...");
               ZipFileOperator zipOperation = ZipFileOperator.Create(Path.Combine(Settings.GetInstance().ReportsDir, "PhoneHome", fileName + ".zip"), String.Empty);
               // Only top-level files of the working folder are zipped, and each is stored under
               // its bare file name.
               string[] reportFiles = Directory.GetFiles(filepath);
               try
               {
                   foreach (string eachFile in reportFiles)
                   {
                       string file = Path.GetFileName(eachFile);
                       zipOperation.AddFile(ZipFileOperator.Compression.Default, eachFile, file, String.Empty);
                   }
               }
               finally
               {
                   // Closing in finally releases the zip even when AddFile throws. That exception
                   // still reaches the outer catch, and the working folder then stays in place
                   // because the delete below is skipped.
                   zipOperation.Close();
               }
               // The working folder is removed only after the zip has been closed, so from here on
               // the zip holds the only copy of the collected XML.
               if (Directory.Exists(filepath))
                   Directory.Delete(filepath, true);

               myLogger.LogEvent(GetType().Name, LogLevel.Information, "Done compressing asset inventory data...");
           }
           catch (Exception ex)
           {
               myLogger.LogEvent(GetName(), LogLevel.Error, string.Format("Error uploading asset inventory to server: {0}", ex.Message));
               myLogger.LogEvent(GetName(), LogLevel.Debug, ex.StackTrace);
           }
       }

       /// <summary>
       /// This job never reports itself as aborted.
       /// </summary>
       public override bool IsAborted()
       {
           return false;
       }
   }
}
