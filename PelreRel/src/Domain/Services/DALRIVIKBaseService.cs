/*
 * Carries out call commands on a local phone client and keeps that client's registry settings in
 * step with settings sent from the CRM. Per-user settings are read lazily from HKLM and HKCU under
 * a profile path that HKLM supplies, and most getters start that read while the product name is
 * still empty. processCommand hands each command to Dial, Answer, Hangup, Hold, Terminate or a
 * transfer method. Those methods map the call id through the switched-call-id service, reach the
 * phone client through the COM object or through command files, and then create or update the
 * matching action in CDCOCTI.OpenCTIObject. syncSettingsWithDALRIVIKRegistry turns CRM settings
 * into registry writes, mostly into an OCTI subkey, and flags a client restart when anything
 * changed, while the country rules, the COM object, the profile path and the inbound prefix values
 * are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using OpenCTILibrary.Impl;
using System.IO;
using PelreRel.Domain.Entities;
using PelreRel.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Services;
using log4net;
using PelteLin.NET;
using NETCDCSFE;
using Microsoft.Win32;
using System.Threading;

namespace PelreRel.Domain.Services
{
  /// <summary>
  /// Instance fields hold the per-user settings and the call aggregates. Every static member is
  /// shared by all instances in the process, so a new instance overwrites defaultWSURL and reuses
  /// the same COM object, country cache and registry path.
  /// </summary>
  public class DALRIVIKBaseService
  {
    static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Stays true unless the settings load finds an OCTIC value. In that case it becomes true only
    /// when the value is a multiple of 37, so 74 gives true and 75 gives false.
    /// </summary>
    private bool bAllowedToUseMirageCloud = true;
    /// <summary>
    /// Created and loaded on the first access to telCountryRules, then kept for the life of the
    /// process.
    /// </summary>
    private static TelephonyCountryRules _telCountryRules = null;

    /// <summary>
    /// A single-entry cache shared by GetTelephonyCountryRule and IsCountryCodeValid. It holds the
    /// last country code that produced a non-null rule, together with that rule. Only a successful
    /// lookup replaces it, so a code that has no rule never evicts the cached one.
    /// </summary>
    private static string cachedCountryCode = "";
    private static TelephonyCountryRule cachedCountryRule = null;

    /// <summary>
    /// Backing field of dalrivikApp. It is created on first use and is not released anywhere in
    /// this class.
    /// </summary>
    private static DALRIVIKApp _cdcapp = null;
    /// <summary>
    /// Appended to command file names so that files written within the same second still get
    /// distinct names. It only grows while the process runs.
    /// </summary>
    private static int debug_file_counter = 0;

    //Init some Variables
    public static string defaultWSURL = "https://octi.example/OpenCTIWebService/OpenCTI.asmx/";
    /// <summary>
    /// Bounds for the web service poll interval, used both by the OCTIWSPollInterval property and
    /// by the registry load. A value below 100 becomes 100, a value above 10000 becomes 10000, and
    /// a missing or non-positive stored value becomes 1000.
    /// </summary>
    public static int OCTIWSPOLLINTERVALDEFAULT = 1000;
    public static int OCTIWSPOLLINTERVALMIN =  100;
    public static int OCTIWSPOLLINTERVALMAX = 10000;

    //stores the adding/cutting of prefixes if nec
    public static string cutAtInbound = "";
    /// <summary>
    /// Only syncIncOutRemAddInDALRIVIKRegistry sets these two fields, and it fills them from the
    /// trimmed incoming prefixes. After any of its branches runs, at most one of the two is
    /// non-empty. Because they are static, every instance sees the result of the last sync.
    /// </summary>
    public static string addPrefixInbound = "";


    /// <summary>
    /// Filled by readDALRIVIKSettingsFromRegistry. The string getters treat an empty
    /// sDALRIVIKProductname as "not loaded yet", while the two int properties use 0 as their own
    /// marker for that.
    /// </summary>
    private string sDALRIVIKProductname;
    private string sDALRIVIKCallFile;
    private string sOCTIURL;
    private string sOCTIUser;
    private string sSwitchURL;
    private int iOCTIWSPollInterval;
    private int iLanguage;


    /// <summary>
    /// Handed in by the constructor and passed on to the poll and switched-call-id services.
    /// processCommand checks dialedNumbers for null before it uses it.
    /// </summary>
    private PelreRel.Domain.Aggregates.EndedCalls endedCalls;
    private PelreRel.Domain.Aggregates.DialedNumbers dialedNumbers;
    private PelreRel.Domain.Aggregates.SwitchedCallIds switchedCallIds;

    /// <summary>
    /// Each instance creates one of each service lazily, through the properties below.
    /// </summary>
    private DALRIVIKPollService _dalrivikPollService = null;
    private DALRIVIKSwitchedCallIdService _dalrivikSwitchedCallIdService = null;

    /// <summary>
    /// CleanPollingArea runs before the fields are set. It reads DALRIVIKCallFile, so the registry
    /// settings load during construction, after the default URL has taken the given version.
    /// </summary>
    public DALRIVIKBaseService(string octiwsversion, EndedCalls ecs, DialedNumbers dns, SwitchedCallIds swcids)
    {
      // The version is trimmed and inserted into the service folder name, so a version of " 2 "
      // gives OpenCTIWebService2. The static URL changes for the whole process, and this happens
      // before the settings load reads it as the fallback OCTI URL.
      defaultWSURL = "https://octi.example/OpenCTIWebService" + octiwsversion.Trim() + "/OpenCTI.asmx/";
      // Only the call file path is passed to the poll service here, so the aggregates that are
      // assigned below are not needed yet.
      CleanPollingArea();

      this.endedCalls = ecs;
      this.dialedNumbers = dns;
      this.switchedCallIds = swcids;
    }

	/// <summary>
	/// The first access loads all settings. After the load the name is at least "DALRIVIK", so the
	/// registry is read only once, even if the load fails partway through.
	/// </summary>
	public string DALRIVIKProductname
    {
      get
      {
        if (String.IsNullOrEmpty(sDALRIVIKProductname))
        {
          readDALRIVIKSettingsFromRegistry();
        }
        return sDALRIVIKProductname;
      }
    }


    public string DALRIVIKExeName
    {
      get
      {
        // A CDCEXENAME value of X yields X.exe. Without that value the result is DALRIVIK.exe.
        return DALRIVIKProductname + ".exe";
      }
    }

    /// <summary>
    /// Full path of the calls XML file. It lies either in the folder named by the XMLDirectory
    /// registry value or in a product-named subfolder of the roaming application-data folder.
    /// </summary>
    public string DALRIVIKCallFile
    {
      get
      {
        if (String.IsNullOrEmpty(sDALRIVIKProductname))
        {
          readDALRIVIKSettingsFromRegistry();
        }
        return sDALRIVIKCallFile;
      }
    }

    /// <summary>
    /// Holds either the HKCU OCTIURL value or, when that is missing or empty, defaultWSURL as it
    /// stood at load time. A later constructor call does not change a value that has already been
    /// loaded.
    /// </summary>
    public string OCTIURL
    {
      get
      {
        if (String.IsNullOrEmpty(sDALRIVIKProductname))
        {
          readDALRIVIKSettingsFromRegistry();
        }
        return sOCTIURL;
      }
    }


    /// <summary>
    /// Once the load has passed this step, the value is an empty string when the registry has no
    /// user, never null.
    /// </summary>
    public string OCTIUser
    {
      get
      {
        if (String.IsNullOrEmpty(sDALRIVIKProductname))
        {
          readDALRIVIKSettingsFromRegistry();
        }
        return sOCTIUser;
      }
    }

    public bool allowedToUseMirageCloud
    {
      get
      {
        if (String.IsNullOrEmpty(sDALRIVIKProductname))
        {
          readDALRIVIKSettingsFromRegistry();
        }
        return bAllowedToUseMirageCloud;
      }
    }


    /// <summary>
    /// Falls back to a fixed switch service URL when HKCU has no SwitchURL value.
    /// </summary>
    public string SwitchURL
    {
      get
      {
        if (String.IsNullOrEmpty(sDALRIVIKProductname))
        {
          readDALRIVIKSettingsFromRegistry();
        }
        return sSwitchURL;
      }
    }

    public int OCTIWSPollInterval
    {
      get
      {
        // 0 means not loaded. A load that gets past the poll interval step always leaves a value
        // inside the bounds, so the registry is read again only when the load threw before that
        // step.
        if (iOCTIWSPollInterval == 0)
        {
          readDALRIVIKSettingsFromRegistry();
        }
        return iOCTIWSPollInterval;
      }
      set
      {
        // Setting the current value again does nothing, and in that case nothing is written to the
        // registry either.
        if (iOCTIWSPollInterval != value)
        {
          bool saveInReg = true;
          // Clamped the same way as the stored value: 50 becomes 100, 20000 becomes 10000, and 500
          // stays 500.
          if (value < OCTIWSPOLLINTERVALMIN)
          {
            iOCTIWSPollInterval = OCTIWSPOLLINTERVALMIN;
          }
          else if (value > OCTIWSPOLLINTERVALMAX)
          {
            iOCTIWSPollInterval = OCTIWSPOLLINTERVALMAX;
          }
          else
          {
            iOCTIWSPollInterval = value;
          }
          if (saveInReg)
          {
            try
            {
              log.Debug("Storing OCTIWSPollInterval " + iOCTIWSPollInterval + " in Registry...");
              // Stored as a string in the HKCU profile base key, which is where the load reads it
              // from. A failure is only logged, and the clamped value stays in memory.
              Registry.SetValue(@"HKEY_CURRENT_USER\" + dalrivikRegistryBasePath, "OCTIWSPollInterval", iOCTIWSPollInterval.ToString());
            }
            catch (Exception ex)
            {
              log.Error("Error storing OCTIWSPollInterval in registry", ex);
            }
          }
        }
      }
    }

    public int Language
    {
      get
      {
        if (iLanguage == 0)
        {
          readDALRIVIKSettingsFromRegistry();
        }
        // Only 1000 and 2000 are accepted. Any other value, including 0 after a failed load, is
        // turned into 2000 here before it is returned.
        if (iLanguage != 1000 && iLanguage!=2000)
        {
          iLanguage = 2000;
        }
        return iLanguage;
      }
      set
      {
        if (iLanguage != value)
        {
          bool saveInReg = true;
          // An invalid value falls back to 2000 in memory only and is not written, so the stored
          // registry value stays as it was.
          if (value == 1000 || value == 2000)
          {
            iLanguage = value;
          }
          else
          {
            iLanguage = 2000;
            saveInReg = false;
          }
          if (saveInReg)
          {
            try
            {
              log.Debug("Storing Language " + iLanguage + " in Registry...");
              Registry.SetValue(@"HKEY_CURRENT_USER\" + dalrivikRegistryBasePath, "Language", iLanguage.ToString());
            }
            catch (Exception ex)
            {
              log.Error("Error storing Language in registry", ex);
            }
          }
        }
      }
    }


    public DALRIVIKPollService dalrivikPollService
    {
      get
      {
        if (_dalrivikPollService == null)
        {
          // Normally the constructor's call to CleanPollingArea is the first caller, so the
          // service exists before any command is processed.
          _dalrivikPollService = new DALRIVIKPollService();
        }
        return _dalrivikPollService;
      }
    }

    public DALRIVIKSwitchedCallIdService dalrivikSwitchedCallIdService
    {
      get
      {
        if (_dalrivikSwitchedCallIdService == null)
        {
          _dalrivikSwitchedCallIdService = new DALRIVIKSwitchedCallIdService();
        }
        return _dalrivikSwitchedCallIdService;
      }
    }

    public static TelephonyCountryRules telCountryRules
    {
      get
      {
        if (_telCountryRules == null)
        {
          // The object is assigned before the rules are loaded. If LoadGlobalTelephonyRules
          // throws, later accesses return the same object without loading again.
          _telCountryRules = new TelephonyCountryRules();
          _telCountryRules.LoadGlobalTelephonyRules();
        }
        return _telCountryRules;
      }
    }



    /// <summary>
    /// The call commands go to the phone client through command files when a debugger is attached,
    /// and where COM activation does not exist (not Windows); otherwise through the COM object.
    /// </summary>
    private static bool useCommandFiles
    {
      get
      {
        return System.Diagnostics.Debugger.IsAttached || Environment.OSVersion.Platform != PlatformID.Win32NT;
      }
    }

    /// <summary>
    /// One COM instance is shared across the process and created on first use. Dial and the other
    /// commands create it only when they do not use the command files.
    /// </summary>
    public static DALRIVIKApp dalrivikApp
    {
       get
        {
         // The class is looked up by its CLSID. Activation throws when the class is not
         // registered, and every command method that uses this property catches that exception and
         // returns false.
         if(_cdcapp==null){
           _cdcapp = (DALRIVIKApp) Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("DD8ADA0C-9A65-4B72-9F20-3CC7C5973276")));
         }
         return _cdcapp;
       }
    }

    private static Dictionary<string, string> _mapDALRIVIKRegistry = null;

    /// <summary>
    /// Lookup table from CRM setting keys to registry value names, built once on first access. The
    /// "++01++" and "+++++" prefixes in the values steer syncInDALRIVIKRegistry. Several keys share
    /// "+++++custom" because their values are combined elsewhere. reqTAPILINKWSPollInterval targets
    /// the same OCTIWSPollInterval name that the poll interval property uses.
    /// </summary>
    public static Dictionary<string, string> mapDALRIVIKRegistry
    {
      get
      {
        if (_mapDALRIVIKRegistry == null)
        {
          _mapDALRIVIKRegistry = new Dictionary<string, string>();
          _mapDALRIVIKRegistry.Add("/reqExpertSettings/reqXhrTimeout", "SalesforceAdapter.XhrTimeout");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqInternalMaxLen", "+++++custom");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqDontShowInternalCalls", "++01++DontShowInternal");
          _mapDALRIVIKRegistry.Add("/reqExpertSettings/reqSFPollInterval", "SFPollInterval");
          _mapDALRIVIKRegistry.Add("/reqExpertSettings/reqSetupTransferTimeout", "SetupTransferTimeout");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqIncomingCutPostfix", "IncomingCutPostfix");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqDoNotAddAreaCodeAutomatically", "++01++DoNotAddAreaCodeAutomatically");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqUseDialingOptionsForInbound", "++01++UseDialingOptionsForInbound");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqUseDialingOptionsForOutgoing", "++01++UseDialingOptionsForOutgoing");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqOutgoingPrefixToAdd", "+++++custom");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqOutgoingPrefixToRemove", "+++++custom");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqIncomingPrefixToAdd", "+++++custom");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqIncomingPrefixToRemove", "+++++custom");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqOutsidePrefix", "ExternalDigit");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqUseCalledID", "++01++CallerIDOwnerTel");
          _mapDALRIVIKRegistry.Add("/reqExpertSettings/reqTAPILINKWSPollInterval", "OCTIWSPollInterval");
          _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqUseDialoptionsSoftphone", "++01++UseDialoptionsSoftphone");
        }
        return _mapDALRIVIKRegistry;
      }
    }

    private static String _dalrivikRegistryBasePath = "";

    /// <summary>
    /// The HKLM Profiles\DALRIVIK value is a relative path. It is used under both HKLM and HKCU. An
    /// empty result is read again on every access.
    /// </summary>
    public static String dalrivikRegistryBasePath
    {
      get
      {
        if (String.IsNullOrEmpty(_dalrivikRegistryBasePath))
        {
          // GetValue returns null when the key or the value is missing. That leaves the field
          // empty, so the next access asks HKLM again.
          _dalrivikRegistryBasePath = (String)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Mirage\Profiles", "DALRIVIK", null));
        }
        return _dalrivikRegistryBasePath;
      }
    }

    /// <summary>
    /// Loads all profile settings at once. sDALRIVIKProductname is set first, which is why the getters
    /// use an empty product name as their "not loaded yet" test. The method returns false only on
    /// an exception, and fields already set before the exception keep their values.
    /// </summary>
    public Boolean readDALRIVIKSettingsFromRegistry()
    {
      Boolean functionReturnValue = false;
      try
      {
        String dalrivikProfilesPath;

        // Set before any other step, so the getters stop reloading even if a later step throws.
        sDALRIVIKProductname = "DALRIVIK";

        dalrivikProfilesPath = dalrivikRegistryBasePath;
        // Without a profile path the load still goes on and keeps the default executable name. The
        // warning below is the only sign that the profile is missing.
        if (!(String.IsNullOrEmpty(dalrivikProfilesPath)))
        {
          log.Debug("Using Profile path " + dalrivikProfilesPath + "...");
          // The executable name comes from HKLM, while every per-user value below comes from HKCU
          // under the same relative path.
          String ename = (String)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + dalrivikProfilesPath, "CDCEXENAME", null));
          if (!(String.IsNullOrEmpty(ename)))
          {
            log.Debug("Using Exename " + ename + "...");
            sDALRIVIKProductname = ename;
          }
          else
          {
            log.Warn("Using default Exename " + sDALRIVIKProductname);
          }
        }
        else
        {
          log.Warn("No DALRIVIK Profile found!");
        }

        // ApplicationData maps on Windows7 to C:\Users\[user]\AppData\Roaming 
        // it can be replaced by HKEY_CURRENT_USER\[dalrivikProfilesPath]\XMLDirectory
        String strAppDataFolder;
        String regXMLFolder;

        strAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        regXMLFolder = (String)Registry.GetValue(@"HKEY_CURRENT_USER\" + dalrivikProfilesPath, "XMLDirectory", null);
        // XMLDirectory replaces the whole folder. With it the file is
        // <XMLDirectory>\<product>Calls.xml, and without it the file is
        // <AppData>\<product>\<product>Calls.xml, for example ...\DALRIVIK\DALRIVIKCalls.xml.
        if (!(String.IsNullOrEmpty(regXMLFolder)))
        {
          log.Debug("Using XML Directory " + regXMLFolder + "...");
          sDALRIVIKCallFile = System.IO.Path.Combine(regXMLFolder, sDALRIVIKProductname + "Calls.xml");
        }
        else
        {
          sDALRIVIKCallFile = Path.Combine(strAppDataFolder, sDALRIVIKProductname, sDALRIVIKProductname + "Calls.xml");
        }

        log.Debug("Using DALRIVIK calls file " + sDALRIVIKCallFile + "...");

        String url;
        // GetValue returns null both for a missing key and for a missing value, and either case
        // selects defaultWSURL.
        url = (String)(Registry.GetValue(@"HKEY_CURRENT_USER\" + dalrivikProfilesPath, "OCTIURL", null));
        if (!(String.IsNullOrEmpty(url)))
        {
          log.Debug("Found OCTI URL " + url + "...");
          sOCTIURL = url;
        }
        else
        {
          log.Debug("No OCTI URL found, using default " + url + "...");
          sOCTIURL = defaultWSURL;
        }

        String user;

        user = (String)(Registry.GetValue(@"HKEY_CURRENT_USER\" + dalrivikProfilesPath, "OCTIUser", null));
        if (!(String.IsNullOrEmpty(user)))
        {
          log.Debug("Found OCTI User " + user + "...");
          sOCTIUser = user;
        }
        else
        {
          sOCTIUser = "";
        }
        log.Debug("Using OCTI User " + sOCTIUser + "...");

        int octiCValue;
        // OCTIC is read twice, once to test for its presence and once to cast it to int. Any
        // stored type other than an integer makes the cast throw, and the catch then ends the load
        // with false, leaving the later fields unset.
        if (Registry.GetValue(@"HKEY_CURRENT_USER\" + dalrivikProfilesPath, "OCTIC", null) != null)
        {
          octiCValue = (int)Registry.GetValue(@"HKEY_CURRENT_USER\" + dalrivikProfilesPath, "OCTIC", null);
          bAllowedToUseMirageCloud = (octiCValue % 37)==0;
        }
        else
        {
          bAllowedToUseMirageCloud = true;
        }

        String switchURL;

        switchURL = (String)(Registry.GetValue(@"HKEY_CURRENT_USER\" + dalrivikProfilesPath, "SwitchURL", null));
        if (!(String.IsNullOrEmpty(switchURL)))
        {
          log.Debug("Found Switch URL " + switchURL + "...");
          sSwitchURL = switchURL;
        }
        else
        {
          log.Debug("Using default SwitchURL...");
          sSwitchURL = "https://switch.example/CTISwitch/CTISwitch.asmx/";
        }

        String strOCTIWSPollInterval;
        int OCTIWSPollInterval;

        // The default "0" applies when the key exists but the value does not. Any parsed result of
        // 0 or less selects the default of 1000, and results outside the bounds are clamped as in
        // the property setter.
        strOCTIWSPollInterval = (String)(Registry.GetValue(@"HKEY_CURRENT_USER\" + dalrivikProfilesPath, "OCTIWSPollInterval", "0"));
        OCTIWSPollInterval = SWUtil.strToIntDef(strOCTIWSPollInterval, -1);
        if (OCTIWSPollInterval <= 0)
        {
          log.Debug("Using default for OCTIWSPollInterval (read " + strOCTIWSPollInterval + ")...");
          iOCTIWSPollInterval = OCTIWSPOLLINTERVALDEFAULT;
        }
        else if (OCTIWSPollInterval < OCTIWSPOLLINTERVALMIN)
        {
          log.Warn("OCTIWSPollInterval " + OCTIWSPollInterval + " ist too small, using min value...");
          iOCTIWSPollInterval = OCTIWSPOLLINTERVALMIN;
        }
        else if (OCTIWSPollInterval > OCTIWSPOLLINTERVALMAX)
        {
          log.Warn("OCTIWSPollInterval " + OCTIWSPollInterval + " ist too big, using max value...");
          iOCTIWSPollInterval = OCTIWSPOLLINTERVALMAX;
        }
        else
        {
          iOCTIWSPollInterval = OCTIWSPollInterval;
        }
        log.Debug("Using OCTIWSPollInterval " + iOCTIWSPollInterval + "...");


        String strLanguage;
        int language;

        // Follows the same pattern as the poll interval. Only 1000 and 2000 are kept, and any
        // other stored or missing value becomes 2000.
        strLanguage = (String)(Registry.GetValue(@"HKEY_CURRENT_USER\" + dalrivikProfilesPath, "Language", "0"));
        language = SWUtil.strToIntDef(strLanguage, -1);
        if (language != 1000 && language != 2000)
        {
          log.Debug("Using default for Language (read " + strLanguage + ")...");
          iLanguage = 2000;
        }
        else
        {
          iLanguage = language;
        }
        log.Debug("Using Language " + iLanguage + "...");

        // Prüfen, ob OCTI Ordner bereits existiert
        RegistryKey dalrivikRegKey;
        RegistryKey octiRegKey;
        // The key is opened writable so that the OCTI subkey can be created. The registry writers
        // that target the OCTI area only log an error when this subkey is missing, so creating it
        // here lets those later writes succeed.
        dalrivikRegKey = Registry.CurrentUser.OpenSubKey(dalrivikProfilesPath, true);
        if (dalrivikRegKey!=null)
        {
          octiRegKey = dalrivikRegKey.OpenSubKey("OCTI");
          if (octiRegKey == null)
          {
            octiRegKey = dalrivikRegKey.CreateSubKey("OCTI");
            if (octiRegKey!=null)
            {
              log.Debug("Successfully created OCTI subfolder in registry");
            }
            else
            {
              log.Error("Error creating OCTI subfolder in registry on "+ dalrivikProfilesPath);
            }
          }
          else
          {
            log.Debug("OCTI subfolder already exists.");
          }
          if (octiRegKey != null) octiRegKey.Close();
          dalrivikRegKey.Close();
        }
        else
        {
          log.Error("Missing registry folder " + dalrivikProfilesPath);
        }


        // This line is also reached when the profile key was missing, so true means that no
        // exception occurred, not that a profile was found.
        functionReturnValue = true;
      }
      catch (Exception e)
      {
        log.Error("reading DALRIVIK settings from reg failed", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }



    public Boolean PollDALRIVIKCallsXML()
    {
      // Passes the call file path, the ended-calls aggregate, the switched-call-id service and its
      // aggregate to the poll service, which does the polling.
      return dalrivikPollService.PollDALRIVIKCallsXML(DALRIVIKCallFile, endedCalls, dalrivikSwitchedCallIdService, switchedCallIds);
    }




    public void CleanPollingArea()
    {
      dalrivikPollService.CleanPollingArea(DALRIVIKCallFile);
    }

    public bool RemoveOldPollFiles(int keepDays)
    {
      // A negative age is clamped to 0. Old poll files are looked for in the directory of the
      // calls XML file.
      if (keepDays < 0)
      {
        keepDays = 0;
      }
      return dalrivikPollService.RemoveOldPollFiles(System.IO.Path.GetDirectoryName(DALRIVIKCallFile),keepDays);
    }

    public static TelephonyCountryRule GetTelephonyCountryRule(String countryCode)
    {
      // A hit in the single-entry cache returns the cached rule without calling the rule set.
      if (countryCode == cachedCountryCode)
      {
        log.Debug("Using cached rule for country " + countryCode);
        return cachedCountryRule;
      }
      TelephonyCountryRule rule = null;
      try
      {
        // A null rule is returned to the caller as null and leaves the cache unchanged. An
        // exception is logged and also yields null.
        rule = telCountryRules.GetTelephonyCountryRule(countryCode);
        if (rule!=null)
        {
          log.Debug("Now caching rule for country " + countryCode);
          cachedCountryCode = countryCode;
          cachedCountryRule = rule;
        }
        else
        {
          log.Error("No rule for country " + countryCode + " can be found!");
        }
      }
      catch (Exception e)
      {
        log.Error("Error providing rule for country " + countryCode, e);
        rule = null;
      }
      return rule;
    }

    public static bool IsCountryCodeValid(String countryCode)
    {
      // Unlike GetTelephonyCountryRule, this check also requires a non-null cached rule. A
      // successful check fills the same cache, so a following GetTelephonyCountryRule for that
      // code is answered from it.
      if (countryCode == cachedCountryCode && cachedCountryRule != null)
      {
        log.Debug("Using cached rule for country " + countryCode);
        return true;
      }
      bool valid = false;
      try
      {
        TelephonyCountryRule rule = telCountryRules.GetTelephonyCountryRule(countryCode);
        if (rule!=null)
        {
          valid = true;
          log.Debug("Now caching rule for country " + countryCode);
          cachedCountryCode = countryCode;
          cachedCountryRule = rule;
        }
        else
        {
          valid = false;
        }
      }
      catch (Exception e)
      {
        log.Error("Error checking validity of country " + countryCode, e);
        valid = false;
      }
      return valid;
    }

    /// <summary>
    /// Places the call through the COM object, or through the command file (useCommandFiles). It
    /// then registers an outbound action for the returned call id unless one already
    /// exists. When an action already exists, the result stays false.
    /// </summary>
    public Boolean Dial(String number, string objectID, string objectName, string objectType)
    {
      Boolean functionReturnValue = false;
      try
      {
        int callID;

        string sResult;

        // Both branches yield an integer call id from the phone client, and the string form of
        // that id becomes the key of the outbound action.
        if (useCommandFiles)
        {
          sResult = WriteDebugCommandFile("MakeCall", number, "", true);
          // A missing or non-numeric reply gives call id 0.
          callID = SWUtil.strToIntDef(sResult, 0);
        }
        else
        {
          string custField = "";
          // custField must be passed by ref. Whatever the client writes into it is not used.
          callID = dalrivikApp.MakeCall(number, ref custField);
        }

        log.Debug("Making call to " + number + " using DALRIVIK App returns " + callID);
        try
        {
          OpenCTIObject_Action action;
          action = CDCOCTI.getActionByCallID(callID.ToString());
          if (object.ReferenceEquals(action, null))
          {
            OpenCTIObject_Number number_obj;
            number_obj = new OpenCTIObject_Number();
            number_obj.Number = number;

            OpenCTIObject_Call call_obj;
            call_obj = new OpenCTIObject_Call();
            call_obj.CallId = callID.ToString();
            call_obj.DialedNumber = number_obj;
            call_obj.CallDirection = OpenCTIBasics.CALLTYPE_OUTGOING;
            call_obj.DialedSFNumber = number;
            if (!string.IsNullOrEmpty(objectID))
            {
              log.Debug("Assigning object id " + objectID);
              // Ids that start with 003 or 00q, in any letter case, fill the Who fields, and every
              // other id fills the What fields. An empty or null id leaves both sets unset.
              if (objectID.ToLower().StartsWith("003") || objectID.ToLower().StartsWith("00q"))
              {
                call_obj.WhoId = objectID;
                call_obj.WhoName = objectName;
                call_obj.WhoType = objectType;
              } else {
                call_obj.WhatId = objectID;
                call_obj.WhatName = objectName;
                call_obj.WhatType = objectType;
              }
            }

            action = new OpenCTIObject_Action();
            action.Perform = OpenCTIBasics.ACTION_DIALINGCALL;
            action.Call = call_obj;
            // The generated id is stored under the MirageCallId parameter. It is built from the
            // finished call object and from CDCOCTI.WebServiceUser.
            call_obj.Params.Add("MirageCallId", OpenCTIObject_Call.GenerateMirageCallId(call_obj, CDCOCTI.WebServiceUser));
            // Adding the action to this list makes the call managed. processCommand's
            // duplicate-number check scans this same list before it dials again.
            CDCOCTI.OpenCTIObject.Actions.Add(action);
            functionReturnValue = true;
          }
          else
          {
            log.Warn("Action for call " + callID.ToString() + " already exists!");
          }
        }
        catch (Exception e)
        {
          log.Error("Creating ACTION_DIALINGCALL failed", e);
          functionReturnValue = false;
        }
      }
      catch (Exception e)
      {
        log.Error("Error dialing " + number + " using DALRIVIK App", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    public Boolean Answer(int callID)
    {
      Boolean functionReturnValue = false;
      try
      {
        bool isHoldCommand = false;
        OpenCTIObject_Action action = CDCOCTI.getActionByCallID(callID.ToString());
        if(!object.ReferenceEquals(action, null)){
          // An existing action in the hold state means this command resumes a held call instead of
          // answering a ringing one.
          isHoldCommand = (action.Perform==OpenCTIBasics.ACTION_HOLDCALL);
        }
        if(!isHoldCommand){
          int tapi_callid;
          string sResult;
          // The CRM-side call id is mapped through the switched-call-id service before the phone
          // client is contacted. getCallIdForLog shows both ids when they differ.
          tapi_callid=dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);
          if(useCommandFiles) {
            sResult = WriteDebugCommandFile("AnswerCall", tapi_callid.ToString(), "", true);
            // When no reply file arrives within the wait, the empty result goes through the same
            // yes check.
            functionReturnValue = SWUtil.isStrYes(sResult);
          } else {
            functionReturnValue=dalrivikApp.AnswerCall(tapi_callid);
          }
          log.Debug("Answering call " + getCallIdForLog(callID, tapi_callid) + " using DALRIVIK App returns " + functionReturnValue);
        }else{
          int tapi_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);
          string sResult;
          if(useCommandFiles) {
            sResult = WriteDebugCommandFile("UnHoldCall", tapi_callid.ToString(), "", true);
            functionReturnValue = SWUtil.isStrYes(sResult);
          } else {
            functionReturnValue=dalrivikApp.UnHoldCall(tapi_callid);
          }
          log.Debug("Unholding call " + getCallIdForLog(callID, tapi_callid) + " using DALRIVIK App returns " + functionReturnValue);
        }


        // The phone client's answer or unhold result is only logged. The value returned comes from
        // this bookkeeping step, which sets true whenever it completes without an exception.
        try
        {
          action = CDCOCTI.getActionByCallID(callID.ToString());
          // With no action yet, the call is recorded as incoming, with an empty number object and
          // no Who or What data.
          if (object.ReferenceEquals(action, null))
          {
            OpenCTIObject_Call call_obj;
            call_obj = new OpenCTIObject_Call();
            call_obj.CallId = callID.ToString();
            call_obj.DialedNumber = new OpenCTIObject_Number();
            call_obj.CallDirection = OpenCTIBasics.CALLTYPE_INCOMING;

            action = new OpenCTIObject_Action();
            action.Perform = OpenCTIBasics.ACTION_ANSWERCALL;
            action.Call = call_obj;
            call_obj.Params.Add("MirageCallId", OpenCTIObject_Call.GenerateMirageCallId(call_obj, CDCOCTI.WebServiceUser));
            CDCOCTI.OpenCTIObject.Actions.Add(action);
            functionReturnValue = true;
          }
          else
          {
            log.Debug("Action for call " + callID + " to answer already exists!");
            // An existing action, whether outbound or held, is switched to the answer state, and
            // the call service is told that its call was answered.
            action.Perform = OpenCTIBasics.ACTION_ANSWERCALL;
            OpenCTIObject_CallService.AnswerCall(action.Call);
            functionReturnValue = true;
          }
        }
        catch (Exception e)
        {
          log.Error("Creating ACTION_ANSWERCALL of call " + callID + " failed", e);
          functionReturnValue = false;
        }
      }
      catch (Exception e)
      {
        log.Error("Error answering call " + callID + " using DALRIVIK App", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    /// <summary>
    /// For example, ids 12 and 34 give "12 (TAPI 34)", while equal ids give just "12".
    /// </summary>
    private string getCallIdForLog(Int32 callID, Int32 tapi_callid) {
      if (callID != tapi_callid)
      {
        return callID.ToString() + " (TAPI " + tapi_callid.ToString() + ")";
      }
      else
      {
        return callID.ToString();
      }

    }
    public Boolean Hangup(int callID)
    {
      Boolean functionReturnValue = false;
      try
      {
        bool hangupResult;
        int tapi_callid;
        string sResult;

        // Hangup maps the id the same way Answer does, so the phone client always receives the
        // transformed id.
        tapi_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

        if (useCommandFiles)
        {
          sResult = WriteDebugCommandFile("DropCall", tapi_callid.ToString(), "", true);
          hangupResult = SWUtil.isStrYes(sResult);
        }
        else
        {
          hangupResult = dalrivikApp.DropCall(tapi_callid);
        }

        log.Debug("Dropping call " + getCallIdForLog(callID, tapi_callid) + " using DALRIVIK App returns " + hangupResult);
        OpenCTIObject_Action action;
        action = CDCOCTI.getActionByCallID(callID.ToString());
        // Only a managed call has its action switched to the hangup state and its call ended
        // through the call service. An unknown call only produces a warning.
        if (!object.ReferenceEquals(action, null))
        {
          action.Perform = OpenCTIBasics.ACTION_HANGUPCALL;
          functionReturnValue = true;
          OpenCTIObject_CallService.EndCall(action.Call);
        }
        else
        {
          log.Warn("Call " + callID + " for HANGUP does not exist!");
        }
        // The method returns true whenever no exception occurred, whether or not the client
        // dropped the call or the action existed.
        functionReturnValue = true;
      }
      catch (Exception e)
      {
        log.Error("Error hanging up call " + callID + " using DALRIVIK App", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    public Boolean Terminate(int callID)
    {
      Boolean functionReturnValue = false;
      try
      {
        // Only removes the call from CDCOCTI's bookkeeping, and the phone client is not contacted.
        // The log lines treat true as removed and false as not found.
        functionReturnValue = CDCOCTI.removeCall(callID.ToString());
        if (functionReturnValue)
        {
          log.Debug("Call " + callID + " successfully removed after TERMINATE");
        }
        else
        {
          log.Debug("Call " + callID + " can not be found (and be removed) after TERMINATE");
        }
      }
      catch (Exception e)
      {
        log.Error("Error terminating call " + callID, e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    public Boolean Hold(int callID)
    {
      Boolean functionReturnValue = false;
      try
      {
        bool holdResult;
        int tapi_callid;
        string sResult;

        tapi_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

        if(useCommandFiles) {
          sResult = WriteDebugCommandFile("HoldCall", tapi_callid.ToString(), "", true);
          holdResult = SWUtil.isStrYes(sResult);
        } else {
          holdResult = dalrivikApp.HoldCall(tapi_callid);
        }

        log.Debug("Holding call " + getCallIdForLog(callID, tapi_callid) + " using DALRIVIK App returns " + holdResult);
        OpenCTIObject_Action action;
        action = CDCOCTI.getActionByCallID(callID.ToString());
        // Hold returns true only when the call is managed. The client's hold result is logged but
        // does not affect the return value.
        if (!object.ReferenceEquals(action, null))
        {
          action.Perform = OpenCTIBasics.ACTION_HOLDCALL;
          functionReturnValue = true;
        }
        else
        {
          log.Warn("Call " + callID + " for HOLD does not exist!");
        }
      }
      catch (Exception e)
      {
        log.Error("Error holding call " + callID + " using DALRIVIK App", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    /// <summary>
    /// With the COM object, the transfer is attempted only if CanSetupTransfer allows it. The
    /// outcome is logged and returned.
    /// </summary>
    public Boolean SetupTransfer(int callID, string destNumber)
    {
      Boolean functionReturnValue = false;
      try
      {
        bool transferResult = false;
        int tapi_callid;
        string sResult;

        tapi_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

        if (useCommandFiles)
        {
          // In command-file mode no CanSetupTransfer check is made. The command goes straight to
          // the file, with the destination number as its second parameter.
          sResult = WriteDebugCommandFile("SetupTransfer", tapi_callid.ToString(), destNumber, true);
          transferResult = SWUtil.isStrYes(sResult);
        }
        else
        {
          if (dalrivikApp.CanSetupTransfer(tapi_callid))
          {
            log.Debug("Can setup transfer for call " + getCallIdForLog(callID, tapi_callid));
            transferResult = dalrivikApp.SetupTransfer(tapi_callid, destNumber);
          }
          else
            log.Warn("Can not setup transfer for call " + getCallIdForLog(callID, tapi_callid));
        }

        log.Debug("Setting up transfer of call " + getCallIdForLog(callID, tapi_callid) + " to " + destNumber + " using DALRIVIK App returns " + transferResult);
        functionReturnValue = transferResult;
      }
      catch (Exception e)
      {
        log.Error("Error setting up transfer call " + callID + " using DALRIVIK App", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    public Boolean CompleteTransfer(int callID)
    {
      Boolean functionReturnValue = false;
      try
      {
        bool transferResult = false;
        int tapi_callid;
        string sResult;

        tapi_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

        // Unlike the other two transfer methods, this one has no Can... pre-check in COM mode. Its
        // result is the client's answer alone, and the action list is not touched.
        if (useCommandFiles)
        {
          sResult = WriteDebugCommandFile("CompleteTransfer", tapi_callid.ToString(), "", true);
          transferResult = SWUtil.isStrYes(sResult);
        }
        else
        {
          transferResult = dalrivikApp.CompleteTransfer(tapi_callid);
        }

        log.Debug("Complete transfer of call " + getCallIdForLog(callID, tapi_callid) + " using DALRIVIK App returns " + transferResult);
        functionReturnValue = transferResult;
      }
      catch (Exception e)
      {
        log.Error("Error complete transfer call " + callID + " using DALRIVIK App", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    /// <summary>
    /// Like SetupTransfer, the transfer is guarded by CanBlindTransfer, and its outcome is logged and
    /// returned.
    /// </summary>
    public Boolean BlindTransfer(int callID, string destNumber)
    {
      Boolean functionReturnValue = false;
      try
      {
        bool transferResult = false;
        int tapi_callid;
        string sResult;

        tapi_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

        if (useCommandFiles)
        {
          // In command-file mode the CanBlindTransfer check is skipped, the same way as in
          // SetupTransfer.
          sResult = WriteDebugCommandFile("BlindTransfer", tapi_callid.ToString(), destNumber, true);
          transferResult = SWUtil.isStrYes(sResult);
        }
        else
        {
          if (dalrivikApp.CanBlindTransfer(tapi_callid))
          {
            transferResult = dalrivikApp.BlindTransfer(tapi_callid, destNumber);
          }
          else
            log.Warn("Can not blind transfer for call " + getCallIdForLog(callID, tapi_callid));
        }

        log.Debug("Blind transfer of call " + getCallIdForLog(callID, tapi_callid) + " to " + destNumber + " using DALRIVIK App returns " + transferResult);
        functionReturnValue = transferResult;
      }
      catch (Exception e)
      {
        log.Error("Error blind transfer call " + callID + " using DALRIVIK App", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    /// <summary>
    /// Sets an action's state by call id, and for the answer or hangup states and their
    /// acknowledgements it also informs the call service. Setting the same state again only warns
    /// and still returns true. An unknown call returns false, and an empty id throws inside the
    /// method and ends as false.
    /// </summary>
    private Boolean UpdateStatus(string callID, int newState)
    {
      Boolean functionReturnValue = false;
      try
      {
        if (string.IsNullOrEmpty(callID))
        {
          throw new Exception("UpdateStatus requires a callID!");
        }
        OpenCTIObject_Action action = CDCOCTI.getActionByCallID(callID);
        if (!object.ReferenceEquals(action, null))
        {
          if (action.Perform != newState)
          {
            action.Perform = newState;
            if (newState == OpenCTIBasics.ACTION_ANSWERCALL || newState == OpenCTIBasics.ACTION_ANSWERCALL_ACK)
            {
              OpenCTIObject_CallService.AnswerCall(action.Call);
            }
            else if (newState == OpenCTIBasics.ACTION_HANGUPCALL || newState == OpenCTIBasics.ACTION_HANGUPCALL_ACK)
            {
              OpenCTIObject_CallService.EndCall(action.Call);
            }
          }
          else
          {
            log.Warn("Call " + callID + " already has the state " + newState);
          }
          functionReturnValue = true;
        }
        else
        {
          log.Warn("Call " + callID + " is not managed and can not be set to state " + newState);
        }
      }
      catch (Exception e)
      {
        log.Error("UpdateStatus caused an exception:", e);
      }
      return functionReturnValue;
    }

    public Boolean processCommand(OpenCTICommand command)
    {
      // Starts as true, and each case overwrites it with its own outcome. Any exception during
      // dispatch turns it into false.
      Boolean functionReturnValue = true;
      try
      {
        log.Debug("Processing " + OpenCTIBasics.GetCommandAsText(command.Perform) + "-command " + command.CommandId + " for call " + command.CallId + "...");
        switch (command.Perform)
        {
          case OpenCTIBasics.COMMAND_DIAL:
          {
            bool mustDial;
            mustDial = true;
            // checkAndAddIfNec decides first, and when it returns false the number is not dialed.
            // Without a DialedNumbers aggregate this check is skipped.
            if (dialedNumbers != null)
            {
              if (!dialedNumbers.checkAndAddIfNec(command.Number))
              {
                log.Debug("Dial command to " + command.Number + " will be ignored.");
                mustDial = false;
              }
            }
            if (mustDial)
            {
              // ok, but not if we have such object yet.                
              foreach (OpenCTIObject_Action act in CDCOCTI.OpenCTIObject.Actions)
              {
                // An exact string match against the dialed number of every managed action. A
                // number that already belongs to any managed call therefore blocks the dial, and
                // the log line below reports both kinds of refusal the same way.
                if(act.Call.DialedNumber.Number == command.Number){
                  log.Debug("There ia already a managed Dial-Object for the number to dial. Dial command to " + command.Number + " will be ignored.");
                  mustDial = false;
                  break;
                }
              }
            }
            if(mustDial){
              functionReturnValue = Dial(command.Number, command.ObjectId, command.ObjectName, command.ObjectType);
            }else{
              log.Info("Dial Command for " + command.Number + " is ignored due to DialedNumbers protection!");
            }
            break;
          }
          case OpenCTIBasics.COMMAND_ANSWER:
          {
            // Call ids arrive as strings. A missing or non-numeric id becomes the default 0 before
            // it reaches the call methods.
            functionReturnValue=Answer(SWUtil.strToIntDef(command.CallId, 0));
            break;
          }
          case OpenCTIBasics.COMMAND_HANGUP:
          {
            functionReturnValue=Hangup(SWUtil.strToIntDef(command.CallId, 0));
            break;
          }
          case OpenCTIBasics.COMMAND_TERMINATE:
          {
            functionReturnValue=Terminate(SWUtil.strToIntDef(command.CallId, 0));
            break;
          }
          case OpenCTIBasics.COMMAND_HOLD:
          {
            functionReturnValue=Hold(SWUtil.strToIntDef(command.CallId, 0));
            break;
          }
          case OpenCTIBasics.COMMAND_SETUPTRANSFER:
          {
            functionReturnValue=SetupTransfer(SWUtil.strToIntDef(command.CallId, 0), command.Number);
            break;
          }
		  case OpenCTIBasics.COMMAND_COMPLETETRANSFER:
          {
            functionReturnValue = CompleteTransfer(SWUtil.strToIntDef(command.CallId, 0));
            break;
          }
          case OpenCTIBasics.COMMAND_ONESTEPTRANSFER:
          {
            functionReturnValue=BlindTransfer(SWUtil.strToIntDef(command.CallId, 0), command.Number);
            break;
          }
          case OpenCTIBasics.COMMAND_REFRESHSETTINGS:
          {
            // Counts as success. No settings are reloaded in this method.
            functionReturnValue = true;
            break;
          }
          default:
          {
            log.Error("Can not process unknown command " + command.Perform);
            functionReturnValue = false;
            break;
          }
        }
      }
      catch (Exception e)
      {
        log.Error("Error processing command", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    /// <summary>
    /// Exchanges one command with the phone client through files in a fixed folder under the
    /// roaming application-data folder. It writes three lines (command, first parameter, second
    /// parameter) to a uniquely named .command file. When asked to wait, it looks for a reply file
    /// up to 20 times, 50 ms apart, which is about one second. Any failure is logged, and the
    /// result then stays an empty string.
    /// </summary>
    private string WriteDebugCommandFile(string cmd, string param1, string param2, bool waitForResult)
    {
      string sResult=""; 
      try
      {

        //Could be any other path wher we have write access
        string path2Save = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        path2Save = Path.Combine(path2Save, "RenvoNex");
        path2Save = Path.Combine(path2Save, "TempDALRIVIK");

        if (!Directory.Exists(path2Save)) {
          log.Debug("Creating path " + path2Save + "...");
          Directory.CreateDirectory(path2Save);
        }

        if (Directory.Exists(path2Save))
        {
          string fname;
          // The name is "dalrivik", then a ten-digit timestamp from month down to second, then the
          // counter and ".command".
          fname = "dalrivik" + System.DateTime.Now.ToString("MMddHHmmss");
          fname = fname + System.Convert.ToString(debug_file_counter++) + ".command";

          string[] arr = new string[] {
            cmd,
            param1,
            param2
          };

          string filename;

          filename = System.IO.Path.Combine(path2Save, fname);

          log.Debug("Writing command " + cmd + "(" + param1 + ", " + param2 + ") in file " + filename + "...");

          File.WriteAllLines(filename, arr);

          if (waitForResult)
          {
            int cnt;
            string resultFilename;

            cnt = 0;
            // The reply file is the command file name with ".bak" appended, for example
            // x.command.bak.
            resultFilename = filename + ".bak";

            while (cnt < 20)
            {
              if (File.Exists(resultFilename))
              {
                bool readsuccess;
                int readcnt;

                readsuccess = false;
                readcnt = 0;
                // Retries a reply file that exists but cannot be read yet. A successful read ends
                // the loop at once, while an exception waits 50 ms and retries, giving up after
                // the tenth failed read.
                do {
                  readsuccess = false;
                  readcnt = readcnt +1;
                  try {
                    string[] alllines;
                    alllines = File.ReadAllLines(resultFilename);
                    foreach (string line in alllines)
                    {
                      // The first line that starts with "result=" and is longer than it supplies
                      // the result. So "result=Y" gives "Y", and a bare "result=" is skipped.
                      if (line.Length > "result=".Length && line.StartsWith("result="))
                      {
                        sResult = line.Substring(("result=").Length);
                        break;
                      }
                    }
                  }
                  catch (Exception e) {
                    log.Warn("Error accessing file " + resultFilename, e);
                    Thread.Sleep(50);
                    if (readcnt <= 9) {
                      readsuccess = true;
                    }
                    else {
                      log.Error("Error accessing file " + resultFilename);
                      readsuccess = false;
                    }
                  }
                 } while (readsuccess);
                // Once the reply file exists the outer wait ends, whether or not a result line was
                // found in it.
                break;
              }
              // Not found yet, so it waits 50 ms. After 20 misses the method returns an empty
              // result.
              Thread.Sleep(50);
              cnt = cnt + 1;
            }
          }
        }
        else
        {
          log.Error("Path " + path2Save + " to write command file does not exist");
        }
      }
      catch (Exception e)
      {
        log.Error("Error writing debug command file", e);
      }
      return sResult;
    }


    /// <summary>
    /// Pushes the CRM settings into the client registry. The order matters. First
    /// DontShowInternalCalls is forced to "N". Then the softphone flag is read before any setting
    /// is written, because every later write depends on it. The prefix values are collected during
    /// the loop and combined only afterwards. Finally RestartDALRIVIK=1 is set if anything changed.
    /// </summary>
    public Boolean syncSettingsWithDALRIVIKRegistry(OpenCTILibrary.Domain.Aggregates.OpenCTISettings settings)
    {

      // Starts as true and is combined with each sub-step, so a single failed write turns the
      // whole result false.
      bool functionReturnValue = true;

      // In DALRIVIK die Werte aus der Registry übernehmen (wenn nec.)
      bool dalrivikRestartNec = false;
      try
      {

        // sicherstellen, dass der DontShowInternal-Wert immer gesetzt ist, aber nie auf ja stehen kann
        bool foundDontShowInternalCalls = false;
        foreach (OpenCTISetting sett in settings)
        {
          if (sett.Key == "/reqDialingOptions/reqDontShowInternalCalls")
          {
            foundDontShowInternalCalls = true;
            // Only a yes value is rewritten. A no value or any other text is left as it is, but it
            // still counts as found.
            if (convertTo01String(sett.Value) == "1")
            {
              // DontShowInternalCalls must be off!
              log.Debug(String.Format("DontShowInternalCalls is set to yes in SF. This will be set to no!"));
              sett.Value = "N";
              break;
            }
          }
        }
        if (!foundDontShowInternalCalls)
        {
          log.Debug(String.Format("No DontShowInternalCalls is configured in SF. Explicitly add it with setting no."));
          OpenCTISetting sett;
          sett = new OpenCTISetting();
          sett.Key = "/reqDialingOptions/reqDontShowInternalCalls";
          sett.Value = "N";
          // Adding the setting here, before the main loop, means syncInDALRIVIKRegistry also writes the
          // "0" value for it.
          settings.Add(sett);
        }

        bool useDialoptionsSoftphone = false;
        foreach (OpenCTISetting sett in settings)
        {
          if (sett.Key == "/reqDialingOptions/reqUseDialoptionsSoftphone")
          {
            // convertTo01String accepts y, 1 or t, in any letter case, as yes.
            useDialoptionsSoftphone = convertTo01String(sett.Value) == "1";
            break;
          }
        }
        log.Debug("UseDialoptionsSoftphone Mode is " + useDialoptionsSoftphone);

        // at first handle these settings
        // reqInternalMaxLen -> CloudToConnection -> ExternalMinLen=InternalMaxLen+1
        // reqIncomingPrefixToAdd
        // reqIncomingPrefixToRemove
        // reqOutgoingPrefixToAdd
        // reqOutgoingPrefixToRemove
        // -> once ALL were read, calculate
        //    PresetIn
        //    PresetOut
        //    PresetMode
        //    -> PresetIn & PresetOut & PresetMode
        // PresetIn & PresetOut & PresetMode / cutAtInbound / addPrefixInbound
        // IncomingCutPostfix / DoNotAddAreaCodeAutomatically / UseDialingOptionsForInbound / UseDialingOptionsForOutgoing / CallerIDOwnerTel  ->   prepare for the usedialoptionssoftphone mode by resetting its values when UseDialoptionsSoftphone is yes
        String incomingPrefixToAdd = "";
        String outgoingPrefixToAdd = "";
        String incomingPrefixToRemove = "";
        String outgoingPrefixToRemove = "";

        // The prefix keys map to "+++++custom", so syncInDALRIVIKRegistry writes nothing for them. They
        // are captured here, and in softphone mode they are emptied, so that the combined call
        // below sees the final values.
        foreach (OpenCTISetting sett in settings)
        {
          if (sett.Key == "/reqDialingOptions/reqOutgoingPrefixToAdd")
          {
            outgoingPrefixToAdd = sett.Value;
            if (useDialoptionsSoftphone && !String.IsNullOrEmpty(outgoingPrefixToAdd))
            {
              log.Debug("Due to UseDialoptionsSoftphone OutgoingPrefixToAdd is set from " + outgoingPrefixToAdd + " to empty.");
              outgoingPrefixToAdd = "";
            }
          }
          if (sett.Key == "/reqDialingOptions/reqOutgoingPrefixToRemove")
          {
            outgoingPrefixToRemove = sett.Value;
            if (useDialoptionsSoftphone && !String.IsNullOrEmpty(outgoingPrefixToRemove))
            {
              log.Debug("Due to UseDialoptionsSoftphone OutgoingPrefixToRemove is set from " + outgoingPrefixToRemove + " to empty.");
              outgoingPrefixToRemove = "";
            }
          }
          if (sett.Key == "/reqDialingOptions/reqIncomingPrefixToAdd")
          {
            incomingPrefixToAdd = sett.Value;
            if (useDialoptionsSoftphone && !String.IsNullOrEmpty(incomingPrefixToAdd))
            {
              log.Debug("Due to UseDialoptionsSoftphone IncomingPrefixToAdd is set from " + incomingPrefixToAdd + " to empty.");
              incomingPrefixToAdd = "";
            }
          }
          if (sett.Key == "/reqDialingOptions/reqIncomingPrefixToRemove")
          {
            incomingPrefixToRemove = sett.Value;
            if (useDialoptionsSoftphone && !String.IsNullOrEmpty(incomingPrefixToRemove))
            {
              log.Debug("Due to UseDialoptionsSoftphone IncomingPrefixToRemove is set from " + incomingPrefixToRemove + " to empty.");
              incomingPrefixToRemove = "";
            }
          }

          bool valueHasChanged;
          valueHasChanged = false;
          // &= does not short-circuit, so the remaining settings are still synced after a failure.
          // Each setting is written even in softphone mode, and setInDALRIVIKRegistry then pins
          // the values that mode controls.
          functionReturnValue &= syncInDALRIVIKRegistry(sett,out valueHasChanged, useDialoptionsSoftphone);
          dalrivikRestartNec = dalrivikRestartNec || valueHasChanged;
        }

        // now calculate the cutAtInbound and addPrefixInbound values
        bool prefixesHaveChanged;
        prefixesHaveChanged = false;
        // By now the four prefixes are final. For example, an incoming add of "0" with nothing
        // else gives PresetIn "0", PresetMode "2" and addPrefixInbound "0".
        functionReturnValue &= syncIncOutRemAddInDALRIVIKRegistry(incomingPrefixToAdd, outgoingPrefixToAdd, incomingPrefixToRemove, outgoingPrefixToRemove, out prefixesHaveChanged, useDialoptionsSoftphone);
        dalrivikRestartNec = dalrivikRestartNec || prefixesHaveChanged;
        if (useDialoptionsSoftphone)
        {
          // The reset is used here only for its change result. Its write failures are logged
          // inside it and do not change the return value.
          dalrivikRestartNec |= resetForUseDialoptionsSoftphoneInDALRIVIKRegistry(true);
        }

        if (dalrivikRestartNec)
        {
          RegistryKey regKey;
          regKey = Registry.CurrentUser.OpenSubKey(dalrivikRegistryBasePath, true);
          // The restart flag goes to the base key itself, not to the OCTI subkey. When the key
          // cannot be opened, only an error is logged, and the result is not changed.
          if (regKey != null) 
          {
            // mark dalrivik to restart
            regKey.SetValue("RestartDALRIVIK", "1");
            log.Debug("Set DALRIVIK to restart.");
          }
          else 
          {
            log.Error("Can not set DALRIVIK to restart!");
          }
        }
      }
      catch (Exception e)
      {
        log.Error("Syncing Settings with DALRIVIK Registry failed", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    /// <summary>
    /// Unlike setInDALRIVIKRegistry, this does nothing when the value does not yet exist in the base
    /// key, and it has no HKLM fallback. It returns true only when an existing value differed.
    /// </summary>
    private bool changeInRegistryIfValueHasChanged(RegistryKey regkey, string regKeyName, string newValue, bool inOCTIarea)
    {
      bool functionReturnValue;
      functionReturnValue = false;
      try
      {
        // A value missing from the base key makes this call a no-op that returns false. The
        // current value always comes from the base key, even when the new value goes to the OCTI
        // subkey.
        if (regkey.GetValue(regKeyName) != null)
        {
          String currValue;
          currValue = (String)regkey.GetValue(regKeyName);
          if (currValue != newValue)
          {
            functionReturnValue = true;
            if (inOCTIarea)
            {
              RegistryKey octiRegKey;
              octiRegKey = Registry.CurrentUser.OpenSubKey(dalrivikRegistryBasePath + @"\OCTI", true);
              if (octiRegKey != null)
              {
                log.Debug("Changing registry value " + regKeyName + " from '" + currValue + "' to '" + newValue + "' via OCTI area");
                octiRegKey.SetValue(regKeyName, newValue);
                octiRegKey.Close();
              }
              else
              {
                log.Error("Changing registry value " + regKeyName + " from '" + currValue + "' to '" + newValue + "' via OCTI area failed!");
              }
            }
            else
            {
              log.Debug("Changing registry value " + regKeyName + " from '" + currValue + "' to '" + newValue + "'");
              regkey.SetValue(regKeyName, newValue);
            }
          }

        }
      }
      catch (Exception e)
      {
        log.Error("Changing value " + regKeyName + " in registry failed", e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }

    private bool resetForUseDialoptionsSoftphoneInDALRIVIKRegistry(bool inOCTIarea)
    {
      // Applies the fixed values that UseDialoptionsSoftphone mode requires. A missing base key is
      // thrown, logged, and yields false.
      bool functionReturnValue = false;
      try
      {
        RegistryKey regKey;
        regKey = Registry.CurrentUser.OpenSubKey(dalrivikRegistryBasePath, true);
        if (regKey != null)
        {
          // |= evaluates every call, so all nine values are checked and written even after the
          // first change.
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "ExternalDigit", "", inOCTIarea);
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "IncomingCutPostfix", "", inOCTIarea);
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "PresetIn", "", inOCTIarea);
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "PresetOut", "", inOCTIarea);
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "PresetMode", "1", inOCTIarea);
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "DoNotAddAreaCodeAutomatically", "1", inOCTIarea);
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "UseDialingOptionsForInbound", "0", inOCTIarea);
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "UseDialingOptionsForOutgoing", "0", inOCTIarea);
          functionReturnValue |= changeInRegistryIfValueHasChanged(regKey, "CallerIDOwnerTel", "0", inOCTIarea);
        }
        else
        {
          throw new Exception("DALRIVIK Base Path " + dalrivikRegistryBasePath + " does not exist in HKCU Registry");
        }
      }
      catch (Exception e)
      {
        log.Error("Error resetting registry values for UseDialoptionsSoftphone", e);
      }
      return functionReturnValue;
    }

    /// <summary>
    /// Maps one CRM setting key to a registry value through mapDALRIVIKRegistry. Entries prefixed
    /// "++01++" are yes/no values and are stored as "0" or "1" under the name with the prefix
    /// removed. Entries prefixed "+++++" are handled elsewhere and write nothing here. Unknown keys
    /// are skipped and still return true.
    /// </summary>
    public Boolean syncInDALRIVIKRegistry(OpenCTILibrary.Domain.Entities.OpenCTISetting setting, out bool valsHaveChanged, bool useDialoptionsSoftphone)
    {
      Boolean functionReturnValue = true;
      valsHaveChanged = false;
      bool valsHaveChangedTmp;

      if (mapDALRIVIKRegistry.ContainsKey(setting.Key))
      {
        string regVal;

        regVal = mapDALRIVIKRegistry[setting.Key];

        bool isYesNoValue = false;
        if (!string.IsNullOrEmpty(regVal))
        {
          // For example, "++01++DontShowInternal" becomes "DontShowInternal" and is marked as a
          // yes/no value, while "+++++custom" becomes empty.
          if (regVal.StartsWith("++01++"))
          {
            regVal = regVal.Right(regVal.Length - 6);
            isYesNoValue = true;
          }
          if (regVal.StartsWith("+++++"))
          {
            regVal = "";
          }
        }

        // With an empty target name, only reqInternalMaxLen is acted on here. The other custom
        // keys are left to the prefix handling in syncSettingsWithDALRIVIKRegistry.
        if (string.IsNullOrEmpty(regVal))
        {
          // reqInternalMaxLen -> CloudToConnection -> ExternalMinLen=InternalMaxLen+1
          if (setting.Key == "/reqDialingOptions/reqInternalMaxLen")
          {
            if (!string.IsNullOrEmpty(setting.Value))
            {
              String externalMinLen;
              // ExternalMinLen is one more than the setting, so "4" gives "5". A non-numeric value
              // uses 2 and therefore gives "3". An empty setting writes nothing.
              externalMinLen = (SWUtil.strToIntDef(setting.Value, 2) + 1).ToString();
              // Every write in this method passes true for inOCTIarea, so it goes to the OCTI
              // subkey.
              functionReturnValue &= setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "ExternalMinLen", externalMinLen, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
              valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;
            }
          }
        }
        else
        {
          if (isYesNoValue)
          {
            String realValue;
            // A value that is not one of the recognised yes/no texts is written unchanged.
            realValue = convertTo01String(setting.Value);
            functionReturnValue &= PelreRel.Domain.Services.DALRIVIKBaseService.setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, regVal, realValue, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
            valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;
          }
          else
          {
            // Plain values are copied as they are. In softphone mode, setInDALRIVIKRegistry still
            // overrides ExternalDigit and IncomingCutPostfix.
            functionReturnValue &= PelreRel.Domain.Services.DALRIVIKBaseService.setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, regVal, setting.Value, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
            valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;
          }
        }
      }
      else
      {
        log.Debug("Ignoring unsupported setting " + setting.Key + " from SF");
      }

      return functionReturnValue;
    }

    public Boolean syncIncOutRemAddInDALRIVIKRegistry(string incAdd, string outAdd, string incRem, string outRem, out bool valsHaveChanged, bool useDialoptionsSoftphone)
    {
      // The four checks below drop an add prefix whenever it meets a remove prefix in either
      // direction, so afterwards only adds or only removes remain. For example, an outgoing add of
      // "0" together with an incoming remove of "0" keeps only the removal.
      Boolean functionReturnValue = true;
      valsHaveChanged = false;
      bool valsHaveChangedTmp;
      bool tmpResult;

      // first ensure that there are no misconfigured contradictable values
      if (!string.IsNullOrEmpty(outAdd) && !string.IsNullOrEmpty(outRem))
      {
        log.Error("Misconfiguration: OutgoingPrefixToAdd and OutgoingPrefixToRemove are both set. OutgoingPrefixToAdd value is ignored!");
        outAdd = "";
      }
      if (!string.IsNullOrEmpty(incAdd) && !string.IsNullOrEmpty(incRem))
      {
        log.Error("Misconfiguration: IncomingPrefixToAdd and IncomingPrefixToRemove are both set. IncomingPrefixToAdd value is ignored!");
        incAdd = "";
      }
      if (!string.IsNullOrEmpty(incAdd) && !string.IsNullOrEmpty(outRem))
      {
        log.Error("Misconfiguration: IncomingPrefixToAdd and OutgoingPrefixToRemove are both set. IncomingPrefixToAdd value is ignored!");
        incAdd = "";
      }
      if (!string.IsNullOrEmpty(incRem) && !string.IsNullOrEmpty(outAdd))
      {
        log.Error("Misconfiguration: OutgoingPrefixToAdd and IncomingPrefixToRemove are both set. OutgoingPrefixToAdd value is ignored!");
        outAdd = "";
      }


      // PresetMode is "2" whenever an add prefix is written, and "1" for removals and for the
      // all-empty case. The registry receives the untrimmed values, and only the static inbound
      // fields are trimmed.
      if (!string.IsNullOrEmpty(incAdd) && !string.IsNullOrEmpty(outAdd))
      {
        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetIn", incAdd, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetOut", outAdd, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetMode", "2", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        cutAtInbound = "";
        addPrefixInbound = incAdd.Trim();
      }
      else if (!string.IsNullOrEmpty(incRem) && !string.IsNullOrEmpty(outRem))
      {
        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetIn", incRem, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetOut", outRem, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetMode", "1", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        cutAtInbound = incRem.Trim();
        addPrefixInbound = "";
      }
      else if (!string.IsNullOrEmpty(incAdd) && string.IsNullOrEmpty(outRem))
      {
        // This branch sees only an incoming add, because an outgoing add together with it would
        // have matched the first branch. PresetOut is written empty here, since outRem is empty.
        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetIn", incAdd, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetOut", outRem, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetMode", "2", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        cutAtInbound = "";
        addPrefixInbound = incAdd.Trim();
      }
      else if (!string.IsNullOrEmpty(incRem) && string.IsNullOrEmpty(outRem))
      {
        // Only an incoming removal is set here. PresetOut is written empty, and the removal is
        // kept in cutAtInbound.
        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetIn", incRem, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetOut", outRem, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetMode", "1", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        cutAtInbound = incRem.Trim();
        addPrefixInbound = "";
      }
      else if (!string.IsNullOrEmpty(outRem) && string.IsNullOrEmpty(incRem))
      {
        // Only an outgoing removal is set here. PresetIn is written empty, and cutAtInbound ends
        // up empty because incRem is empty.
        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetIn", incRem, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetOut", outRem, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetMode", "1", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        cutAtInbound = incRem.Trim();
        addPrefixInbound = "";
      }
      else if (!string.IsNullOrEmpty(outAdd) && string.IsNullOrEmpty(incRem))
      {
        // Only an outgoing add is set here. PresetIn is empty, PresetOut holds the add, the mode
        // is "2", and no inbound adjustment is kept.
        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetIn", incRem, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetOut", outAdd, out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetMode", "2", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        cutAtInbound = "";
        addPrefixInbound = "";
      }
      else
      {
        // erase them
        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetIn", "", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        // Nothing is set, so both presets are cleared and the mode returns to "1". These are the
        // same values that softphone mode requires.
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetOut", "", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        tmpResult = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "PresetMode", "1", out valsHaveChangedTmp, true, useDialoptionsSoftphone);
        functionReturnValue = functionReturnValue && tmpResult;
        valsHaveChanged = valsHaveChanged || valsHaveChangedTmp;

        cutAtInbound = "";
        addPrefixInbound = "";
      }

      if (!String.IsNullOrEmpty(cutAtInbound))
      {
        log.Debug("Cut '" + cutAtInbound + "' at inbound.");
      }
      if (!String.IsNullOrEmpty(addPrefixInbound))
      {
        log.Debug("Add '" + addPrefixInbound + "' at inbound.");
      }
      return functionReturnValue;
    }



    public string GetLocalCountryCodeFromRegistry()
    {
      // Falls back to "49" when the key or value is missing or empty, or when reading fails. A
      // value that is read is returned as stored, without checking it.
      string countryCode = "49";
      try
      {
        RegistryKey regKey;
        regKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\International", false);
        if (regKey != null)
        {
          if (regKey.GetValue("iCountry") != null)
          {
            String regCountry;
            regCountry = (String)regKey.GetValue("iCountry");
            if (!(String.IsNullOrEmpty(regCountry)))
            {
              log.Debug("Read " + regCountry + " from local telephone settings");
              countryCode = regCountry;
            }
            else
            {
              log.Debug("Local telephone code settings are empty, using default...");
            }
          }
          else
          {
            log.Warn("Value iCountry can not be found in Registry Path 'Control Panel\\International'.");
          }
        }
        else
        {
          log.Warn("Expected Registry Path 'Control Panel\\International' can not be found.");
        }
      }
      catch (Exception e)
      {
        log.Error("Getting local CountryCode from Registry failed", e);
      }
      return countryCode;
    }


    // this method handles 
    // the usual setting of a regkey
    // the setting of the value in the OCTI area of the dalrivik registry (if nec.)
    // if the value does not exist, it checks for a value defined per machine
    public static Boolean setInDALRIVIKRegistry(string basePath, string regKeyName, string newValue, out bool valueHasChanged, bool inOCTIarea, bool useDialoptionsSoftphone)
    {
      Boolean functionReturnValue = false;
      valueHasChanged = false;
      try
      {
        // In UseDialoptionsSoftphone mode these keys are pinned to fixed values whatever the
        // caller passes. The pinned values match the ones
        // resetForUseDialoptionsSoftphoneInDALRIVIKRegistry writes.
        if (useDialoptionsSoftphone)
        {
          // In softphone mode the pinned value replaces the one passed in before the comparison,
          // so the comparison and the write both use the pinned value.
          if (regKeyName == "ExternalDigit" && !string.IsNullOrEmpty(newValue))
          {
            log.Debug("Due to useDialoptionsSoftphone OutsidePrefix / ExternalDigit is set from " + newValue + " to empty.");
            newValue = "";
          }
          if (regKeyName == "IncomingCutPostfix" && !string.IsNullOrEmpty(newValue))
          {
            log.Debug("Due to useDialoptionsSoftphone IncomingCutPostfix is set from " + newValue + " to empty.");
            newValue = "";
          }
          if (regKeyName == "DoNotAddAreaCodeAutomatically" && newValue != "1")
          {
            log.Debug("Due to useDialoptionsSoftphone DoNotAddAreaCodeAutomatically is set from " + newValue + " to 1.");
            newValue = "1";
          }
          if (regKeyName == "UseDialingOptionsForInbound" && newValue != "0")
          {
            log.Debug("Due to useDialoptionsSoftphone UseDialingOptionsForInbound is set from " + newValue + " to 0.");
            newValue = "0";
          }
          if (regKeyName == "UseDialingOptionsForOutgoing" && newValue != "0")
          {
            log.Debug("Due to useDialoptionsSoftphone UseDialingOptionsForOutgoing is set from " + newValue + " to 0.");
            newValue = "0";
          }
          if (regKeyName == "CallerIDOwnerTel" && newValue != "0")
          {
            log.Debug("Due to useDialoptionsSoftphone CallerIDOwnerTel is set from " + newValue + " to 0.");
            newValue = "0";
          }
        }


        string value; 
        value = "";
        // A null new value is treated as empty, so it compares equal to a missing or empty stored
        // value.
        if (String.IsNullOrEmpty(newValue))
        {
          newValue = "";
        }
        if (!String.IsNullOrEmpty(basePath) && !String.IsNullOrEmpty(regKeyName))
        {
          RegistryKey regKey;
          bool isDefaultValue;
          isDefaultValue = false;
          regKey = Registry.CurrentUser.OpenSubKey(basePath, true);
          if (regKey != null)
          {
            // HKCU takes precedence, and HKLM under the same relative path is consulted only when
            // HKCU lacks the value. When neither has it, isDefaultValue forces a write.
            if (regKey.GetValue(regKeyName) != null)
            {
              value = (String)regKey.GetValue(regKeyName);
            }
            else
            {
              RegistryKey regKeyLM;
              regKeyLM = Registry.LocalMachine.OpenSubKey(basePath, false);
              if (regKeyLM != null)
              {
                if (regKeyLM.GetValue(regKeyName) != null)
                {
                  value = (String)regKeyLM.GetValue(regKeyName);
                }
                else
                {
                  isDefaultValue = true;
                }
                regKeyLM.Close();
              }
              else
              {
                isDefaultValue = true;
              }
            }
            if (string.IsNullOrEmpty(value))
            {
              value = "";
            }
            // A forced write of an equal value still reports no change. With no stored value
            // anywhere and a new value of "", "" is written and valueHasChanged stays false. A new
            // value of "1" is written and reported as a change.
            if (value != newValue || isDefaultValue)
            {
              if (inOCTIarea)
              {
                RegistryKey octiRegKey;
                // The OCTI subkey is created by the settings load. When it is missing, the value
                // is not written, yet the change flag below is still set and the method returns
                // true.
                octiRegKey = Registry.CurrentUser.OpenSubKey(basePath + @"\OCTI", true);
                if (octiRegKey != null)
                {
                  log.Debug("Changing registry value " + regKeyName + " from '" + value + "' to '" + newValue + "' via OCTI area");
                  octiRegKey.SetValue(regKeyName, newValue);
                  octiRegKey.Close();
                }
                else
                {
                  log.Error("Changing registry value " + regKeyName + " from '" + value + "' to '" + newValue + "' via OCTI area failed!");
                }
              }
              else
              {
                log.Debug("Changing registry value " + regKeyName + " from '" + value + "' to '" + newValue + "'");
                regKey.SetValue(regKeyName, newValue);
              }
              valueHasChanged = (value != newValue);
            }
            regKey.Close();

            functionReturnValue = true;
          }
          else
          {
            // A missing HKCU base key, an empty path or an empty value name all throw, are logged,
            // and return false.
            throw new Exception("DALRIVIK Base Path " + basePath + " does not exist in HKCM Registry");
          }
        }
        else
        {
          if (String.IsNullOrEmpty(basePath))
          {
            throw new Exception("DALRIVIK Base Path is empty");
          }
          else
          {
            throw new Exception("Registry Key is empty (not set)");
          }
        }
      }
      catch (Exception e)
      {
        log.Error("Error setting DALRIVIK Registry value " + regKeyName, e);
        functionReturnValue = false;
      }
      return functionReturnValue;
    }


    public Boolean SaveUsernameInDALRIVIKRegistry(string username)
    {
      Boolean valueHasChanged = false;
      // Written only to the base key, with no softphone overrides. The change flag is discarded.
      return setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "OCTIUser", username, out valueHasChanged, false, false);
    }



    public Boolean SaveURLInDALRIVIKRegistry(string url)
    {
      Boolean valueHasChanged = false;
      Boolean savedInOCTIArea;
      Boolean savedInBaseKey;
      // Written twice, first to the OCTI subkey and then to the base key. Both writes compare
      // against the base key, and the second call's change flag replaces the first one, so neither
      // flag is used.
      savedInOCTIArea = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "OCTIURL", url, out valueHasChanged, true, false);
      savedInBaseKey = setInDALRIVIKRegistry(DALRIVIKBaseService.dalrivikRegistryBasePath, "OCTIURL", url, out valueHasChanged, false, false);
      return savedInOCTIArea && savedInBaseKey;
    }

    /// <summary>
    /// Case-insensitive: n, 0 or f give "0", and y, 1 or t give "1". Anything else, such as "yes",
    /// is returned unchanged and then written as it is.
    /// </summary>
    private string convertTo01String(string yesnoString)
    {
      string realValue;
      realValue = yesnoString;
      if (yesnoString.ToLower() == "n" || yesnoString.ToLower() == "0" || yesnoString.ToLower() == "f")
      {
        realValue = "0";
      }
      if (yesnoString.ToLower() == "y" || yesnoString.ToLower() == "1" || yesnoString.ToLower() == "t")
      {
        realValue = "1";
      }
      return realValue;
    }


  }
}
