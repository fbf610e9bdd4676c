/*
 * Runs a console host that lets only one instance run per domain user, moves log4net's file log
 * into the user's Documents folder, and gathers connection settings from the command line with
 * config-file fallbacks. Those settings build a PelreRel.CDCOCTI object, whose log check is then
 * set from config. The main thread then polls that object's doStopMe flag every 2.5 seconds until
 * it turns true. Any exception along the way is printed to the console and Main returns.
 */
using System;

using System.Linq;
using System.Threading;

using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Configuration;

using Microsoft.Win32;

using PelreRel;

using PelteLin.NET;

using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Config;

using log4net.Repository.Hierarchy;

namespace CDCOCTI
{
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
         

        static void Main(string[] args)
        {
            try
            {
                // The domain and user names are part of the mutex name, so each user gets a
                // separate instance, and the Global prefix makes the name visible across sessions.
                string mutName= string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Global\\CDCOCTI~{0}~{1}~08F50D73-6A43-464E-BA26-1F48C76DEF9E", 
                    Environment.UserDomainName, Environment.UserName);

                bool createdNew;
                // The mutex is created already owned. createdNew is false when another process
                // already holds a mutex with this name, so the second copy prints a message and
                // quits before touching logging.
                Mutex mutex = new Mutex(true, mutName, out createdNew);
                if (createdNew != true)
                {
                    Console.WriteLine("CDCOCTI is already running");
                    return;
                }

                log4net.Config.XmlConfigurator.Configure();

                Hierarchy hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
                // Only the first FileAppender found on the root logger is redirected; the break
                // skips any others.
                foreach (log4net.Appender.IAppender apnd in hierarchy.Root.Appenders)
                {
                    if (apnd is log4net.Appender.FileAppender)
                    {
                        log4net.Appender.FileAppender fa = (log4net.Appender.FileAppender)apnd;
                            // Programmatically set this to the log folder.
                        string strLogFileLocation = string.Empty;
                        string strPersonal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        // Only the file name of the configured path is kept. For example, a
                        // configured logs\app.log ends up as app.log inside the logs folder under
                        // Documents.
                        FileInfo fi = new FileInfo(fa.File);

                        strLogFileLocation = string.Format(Path.Combine(strPersonal, @"CTI Data Connector for Salesforce 5\logs") + @"\{0}",fi.Name);

                        fa.File = strLogFileLocation;
                        // ActivateOptions must be called after changing File so the appender opens
                        // the new path.
                        fa.ActivateOptions();
                        break;
                    }
                }

                Assembly assembly;
                assembly = Assembly.GetExecutingAssembly();
                string fullVersion = assembly.GetName().Version.ToString();

                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

                // Major and minor versions are the same as assemlby version, use the file version 
                string shortVersion=versionInfo.FileMajorPart.ToString()+versionInfo.FileMinorPart.ToString();

                string OCTIURL = "";
                string OCTIUser = "";
                string OCTIPassword = "";

                Console.WriteLine("CDCOCTI " + fullVersion + " started...");
                log.Info("CDCOCTI " + fullVersion + " started...");
                log.Info("CDCOCTI running for user " + Environment.UserDomainName+@"\"+Environment.UserName);

                // The arguments are positional: URL, user, then password. A password can only be
                // given if a URL and user come before it.
                if (args.Length >= 1)
                {
                    OCTIURL = args[0];
                }

                if (args.Length >= 2)
                {
                    OCTIUser = args[1];
                }

                if (args.Length >= 3)
                {
                    OCTIPassword = args[2];
                }

                // if there are no parameters from command line use setting from config file
                if (String.IsNullOrEmpty(OCTIURL))
                {
                    // An empty or missing argument falls back to appSettings. The password has no
                    // config fallback.
                    OCTIURL = ConfigurationManager.AppSettings["OCTIURL"];
                }

                if (String.IsNullOrEmpty(OCTIUser))
                {
                    OCTIUser = ConfigurationManager.AppSettings["OCTIUser"];
                }

                Console.WriteLine("using URL " + OCTIURL + " for user " + OCTIUser);

                // 1 is passed as the fallback value for a missing DaysToKeepCallFiles setting.
                int daysToKeepCallFiles = SWUtil.strToIntDef(ConfigurationManager.AppSettings["DaysToKeepCallFiles"], 1);

                // AppSettings returns null for an absent key, so each value is checked for null
                // before Trim.
                if (OCTIURL != null)
                    OCTIURL = OCTIURL.Trim();

                if (OCTIUser != null)
                    OCTIUser = OCTIUser.Trim();

                if (OCTIPassword != null)
                    OCTIPassword = OCTIPassword.Trim();

                string proxyURL = ConfigurationManager.AppSettings["ProxyURL"];
                string proxyUser = ConfigurationManager.AppSettings["ProxyUser"];
                string proxyPW = ConfigurationManager.AppSettings["ProxyPW"];

                // Missing proxy settings become empty strings, so the constructor never receives
                // null for them.
                if (String.IsNullOrEmpty(proxyURL)) 
                {
                    proxyURL = "";
                }

                if (String.IsNullOrEmpty(proxyUser)) 
                {
                    proxyUser = "";
                }

                if (String.IsNullOrEmpty(proxyPW)) 
                {
                    proxyPW = "";
                }

                PelreRel.CDCOCTI dalrivikOCSrv = new PelreRel.CDCOCTI(ConfigurationManager.AppSettings["SwitchURL"], OCTIURL ,OCTIUser, OCTIPassword, fullVersion, shortVersion, daysToKeepCallFiles, proxyURL, proxyUser, proxyPW);

                // The TAPI log check stays off while no log file is configured. Missing numbers
                // keep LogCheck's own defaults.
                dalrivikOCSrv.logcheck.setValues(ConfigurationManager.AppSettings["LogCheckFile"] ?? "",
                    SWUtil.strToIntDef(ConfigurationManager.AppSettings["LogCheckTimeRangeInMins"], -1),
                    SWUtil.strToIntDef(ConfigurationManager.AppSettings["LogCheckOccurrencesInTimeRange"], -1),
                    SWUtil.strToIntDef(ConfigurationManager.AppSettings["LogCheckSecondsBetweenChecks"], 120),
                    ConfigurationManager.AppSettings["LogCheckRegPath"] ?? "",
                    ConfigurationManager.AppSettings["LogCheckRegKey"] ?? "",
                    (ConfigurationManager.AppSettings["LogCheckPhrases"] ?? "").Split(';').ToList());

                // The loop only ends when doStopMe turns true. That flag is set outside this
                // method, so shutdown is noticed up to 2.5 seconds late.
                while (dalrivikOCSrv.doStopMe == false)
                {
                    System.Threading.Thread.Sleep(2500);
                }
                                
                Console.WriteLine("CDCOCTI ended.");
                // Keeping the mutex reachable until here stops it from being collected, and so
                // released, while the service is still running.
                GC.KeepAlive(mutex);

            }
            catch (Exception ex)
            {
                // Only the message is shown, and it goes to the console, not to log4net.
                Console.WriteLine("Error in CDCOCTI:"+ex.Message);
            }

        }
    }
}
