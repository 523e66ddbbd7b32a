using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO.Compression;





namespace FTPClientSetup
{
    public class SetupClass
    {

        #region Events
        /// <summary>
        /// LogMessage, LogWarning, LogError, LogErrorEx and LogStep are invoked without a null
        /// check, so all of them must be assigned before Run. Only FinishEvent is checked.
        /// </summary>
        public delegate void LogMessageHandler(string _message);
        public static LogMessageHandler LogMessage;

        public delegate void LogWarningHandler(string _message);
        public static LogWarningHandler LogWarning;

        public delegate void LogErrorHandler(string _message);
        public static LogErrorHandler LogError;


        public delegate void LogErrorExHandler(Exception _ex);
        public static LogErrorExHandler LogErrorEx;


        public delegate void LogStepHandler(string _message);
        public static LogStepHandler LogStep;


        public delegate void FinishEventHandler(bool _success);
        public static FinishEventHandler FinishEvent;

        #endregion


        public bool Success = false;

        /// <summary>
        /// These statics are shared with the nested classes, which read them directly. Run must
        /// create them in order: Params, Config, Auth, DetectSMS, Task.
        /// </summary>
        static SetupParamsClass Params = null;
        static ConfigClass Config = null;
        static AuthClass Auth = null;
        static DetectSMSClass DetectSMS = null;
        static TaskClass Task = null;
        static AddonClass Addon = null;

        static string outputDirectory = null;
        /// <summary>
        /// Every caller appends file names directly, which relies on the trailing backslash added
        /// here. The directory is created on assignment, and assigning null throws
        /// NullReferenceException.
        /// </summary>
        public static string OutputDirectory { get { return outputDirectory; } set { outputDirectory = value; if (!outputDirectory.EndsWith("\\")) outputDirectory += "\\"; if (!Directory.Exists(outputDirectory)) Directory.CreateDirectory(outputDirectory); } }



        #region class SetupParamsClass

        class SetupParamsClass
        {

            public bool CheckLicense = true;//--> l
            public bool CheckBackup = true; //--> b

            public string UseLicense = null;//--> lic=[licnese]
            public Guid License = Guid.Empty;

            public string UseDirectory = null;//--> dir=directory path

            public bool TrustIPAddress = false;//--> ip

            public bool InstallAddon = true;//-->a

            public bool MultiInstance = false;//-->m

            public bool LookForFTPSetup = true;//-->fs

            public string UseHostName = null;//-->hn

            public string WelcomeCode = null;//-->wc


            public SetupParamsClass(string[] _args)
            {
                LogStep("reading parameters");

                if (_args != null && _args.Length > 0)
                {
                    StringBuilder strParams = new StringBuilder();
                    foreach (string str in _args) { strParams.Append(str + " "); }
                    LogMessage("custom arguments detected: " + strParams.ToString());

                    

                    // Tokens match exactly and case-sensitively; a later token overrides an
                    // earlier one, and unknown tokens are ignored. "lic=" is kept raw, while
                    // "dir=" and "hn=" have their quotes stripped.
                    for (int i = 0; i < _args.Length; i++)
                    {
                        string strParam = _args[i];
                        if (strParam == "l") CheckLicense = true;
                        if (strParam == "!l") CheckLicense = false;

                        if (strParam == "b") CheckBackup = true;
                        if (strParam == "!b") CheckBackup = false;

                        if (strParam == "ip") TrustIPAddress = true;
                        if (strParam == "!ip") TrustIPAddress = false;

                        if (strParam == "a") InstallAddon = true;
                        if (strParam == "!a") InstallAddon = false;

                        if (strParam == "m") MultiInstance = true;
                        if (strParam == "!m") MultiInstance = false;

                        if (strParam == "fs") LookForFTPSetup = true;
                        if (strParam == "!fs") LookForFTPSetup = false;

                        if (strParam.StartsWith("lic=")) UseLicense = strParam.Substring(4);

                        if (strParam.StartsWith("dir=")) UseDirectory = strParam.Substring(4).Replace("\"",""); 

                        if (strParam.StartsWith("hn=")) UseHostName = strParam.Substring(3).Replace("\"","");
                    }
                }

                LogMessage(ToLog());

             }
            
            
            
            public string ToLog()
            {
                StringBuilder strLog = new StringBuilder();
                strLog.Append("CheckLicense=" + CheckLicense);

                strLog.Append(" CheckBackup=" + CheckBackup);

                strLog.Append(" TrustIPAddress=" + TrustIPAddress);

                strLog.Append(" InstallAddon=" + InstallAddon);

                strLog.Append(" MultiInstance=" + MultiInstance);

                strLog.Append(" UseLicense=" + (UseLicense==null ? "null" : UseLicense));

                strLog.Append(" UseDirectory=" + (UseDirectory==null ? "null" : UseDirectory));

                strLog.Append(" UseHostName=" + (UseHostName==null ? "null" : UseHostName));


                return strLog.ToString();
            }



            public static void PrintParameters()
            {
                StringBuilder strParameters = new StringBuilder();
                Console.WriteLine(strParameters.ToString());

                strParameters.Append("cn\t- run in console mode");

                strParameters.Append(Environment.NewLine + "ui\t- run in ui mode");

                strParameters.Append(Environment.NewLine + "l\t- use license in old config file");

                strParameters.Append(Environment.NewLine + "!l\t- do not use license in old config file");

                strParameters.Append(Environment.NewLine + "b\t- use backup scripts in old shadowcopy folder");

                strParameters.Append(Environment.NewLine + "!b\t- do not use license in old shadowcopy folder");

                strParameters.Append(Environment.NewLine + "ip\t- use ip address to get license if not available, WARNING be wrong license");

                strParameters.Append(Environment.NewLine + "!ip\t- do not use ip address to get license if not available, WARNING be wrong license");

                strParameters.Append(Environment.NewLine + "a\t- install add-on");

                strParameters.Append(Environment.NewLine + "!a\t- do not install add-on");

                strParameters.Append(Environment.NewLine + "m\t- set as multi instance");

                strParameters.Append(Environment.NewLine + "!m\t- do not set as multi instance");

                strParameters.Append(Environment.NewLine + "fs\t- look fot WindowsTask folder");

                strParameters.Append(Environment.NewLine + "!fs\t- don not look fot WindowsTask folder");

                strParameters.Append(Environment.NewLine + "lic=LICENSEGUID\t- use this license key");

                strParameters.Append(Environment.NewLine + "dir=path\t- use this path for setup");

                strParameters.Append(Environment.NewLine + "hn=CUSTOM_HOST_NAME\t- use this Host Name for setup");

                strParameters.Append(Environment.NewLine + "?\t- get this info");

                strParameters.Append(Environment.NewLine + Environment.NewLine + "WARNING: run this program as administrator to work properly".ToUpper());

                Console.WriteLine(strParameters.ToString());
            }


            

        }

        #endregion



        #region class ConfigClass

        public class ConfigClass
        {
            public string ConfigText = null;
            public bool Is32Bit = false;
            public Guid License = Guid.Empty;
            public string CacheDirectory = null;
            public string ProgramFilesPath = null;
            public string MainDrive = null;
            public bool SetupAddon = true;



            public ConfigClass()
            {
                // GetEnvironmentVariable returns null when the variable is unset, as
                // "ProgramFiles(x86)" is on 32-bit Windows. That is why "86" in the path decides
                // Is32Bit below.
                try { ProgramFilesPath = Environment.GetEnvironmentVariable("ProgramFiles(x86)"); }
                catch { }
                if (ProgramFilesPath == null || ProgramFilesPath.Length == 0) { LogWarning("ProgramFiles(x86) not found, trying ProgramFiles"); ProgramFilesPath = Environment.GetEnvironmentVariable("ProgramFiles"); }
                LogMessage("Program Files: " + ProgramFilesPath);

                // The first three characters are the root, e.g. "C:\".
                MainDrive = ProgramFilesPath.Substring(0, 3);
                LogMessage("MainDrive: " + MainDrive);

                Is32Bit = ProgramFilesPath.IndexOf("86") < 0;
                LogMessage("System 32bit: " + Is32Bit);
            }


            string GetConfigValue(string _name)
            {
                // The search is case-insensitive. The value is the text after "<Name>" up to the
                // next '<', trimmed; for example, "<BasePath> D:\Cache </BasePath>" gives
                // "D:\Cache". With no later '<', Substring throws.
                int pos = ConfigText.IndexOf("<" + _name + ">", StringComparison.CurrentCultureIgnoreCase);
                if (pos >= 0)
                {
                    string ret = ConfigText.Substring(pos + _name.Length + 2);
                    ret = ret.Substring(0, ret.IndexOf("<")).Trim();
                    return ret;
                }

                return null;
            }


            public void DetectPreviousGatewaySetup()
            {
                LogStep("looking for previous service based setup");

                string path = ProgramFilesPath + "\\ElreVik Software\\ElreVik Software\\config.config";
                if (File.Exists(path))
                    ConfigText = File.ReadAllText(path);
                else
                {
                    path = ProgramFilesPath + "\\ALLDATA Market\\ALLDATA Market Software\\config.config";

                    if (File.Exists(path))
                        ConfigText = File.ReadAllText(path);
                    else if (OutputDirectory != null)
                    {
                        path = OutputDirectory + "config.config";
                        if (File.Exists(path))
                            ConfigText = File.ReadAllText(path);
                    }
                }

                // path holds the last candidate tried, so it is checked again to decide whether
                // any file was found.
                if (File.Exists(path))
                {
                    LogMessage("config file found at " + path);
                    ConfigText = File.ReadAllText(path);

                    //detecting base path
                    LogMessage("detecting cache directory");
                    string val = GetConfigValue("BasePath");
                    if (val == null)
                    {
                        LogWarning("can not read cache folder in config file");
                    }
                    else
                    {
                        if (Directory.Exists(val))
                        {
                            CacheDirectory = val;
                            LogMessage("cache directory found at " + CacheDirectory);
                        }
                        else { LogWarning("cache directory at does not exist at " + val); }
                    }

                    //detecting license
                    LogMessage("detecting license");
                    val = GetConfigValue("License");
                    if (val == null)
                    {
                        LogWarning("can not detect license in config file");
                    }
                    else
                    {
                        try
                        {
                            License = new Guid(val);
                            LogMessage("gateway license found: " + License);
                        }
                        catch { LogWarning("can not parse config license to GUID " + val); }
                    }
                }
                else { LogWarning("previous setup was not detected in " + ProgramFilesPath); }

            }


            public BATHeader PrevBATHeader = null;

            public void DetectPreviousFTPSetup()
            {
                LogStep("looking for previous ftp setup");

                string path = OutputDirectory + "BackupTask.bat";

                if (!File.Exists(path))
                    path = "C:\\ElrevikCache\\WindowsTask\\BackupTask.bat";

                if (File.Exists(path))
                {
                    LogMessage("previous FTP setup found at " + path);
                    try
                    {
                        PrevBATHeader = new BATHeader(File.ReadAllText(path));
                    }
                    catch (Exception ex)
                    {
                        LogError("error parsing BATHeader: " + ex.Message);
                    }
                }
                else { LogMessage("previous FTP setup was not found " + path); }
            }


        }

        #endregion

        #region class AuthClass

        public class AuthClass
        {

            public Guid ShopLicense = Guid.Empty;
            public Guid Token = Guid.Empty;
            public string AuthToken = null;


            public bool Success = false;

            public string FTPUser = null;

            public string FTPHost = null;

            public string TargetSMS = null;

            public string ShopId = null;

            public bool LogBackup = false;



            public bool LocalDataCenter = false;

            public void GetToken()
            {
                LogStep("getting authentication token");
                WebClient wc = new WebClient();

                string url = "https://gateway.example/de/gateway.aspx?cn=" + Environment.MachineName + (ShopLicense == Guid.Empty ? "" : "&lic=" + ShopLicense.ToString().ToUpper()) + (Token == Guid.Empty ? "" : "&token=" + Token.ToString().ToUpper()) + (Params.WelcomeCode == null ? "" : "&wc=" + Params.WelcomeCode);

                LogMessage("executing " + url);

                string auth = null;

                try
                {
                    auth = wc.DownloadString(url);
                }
                catch
                {
                    // Any failure on the first host switches to the second host. A failure there
                    // is not caught here and reaches Run's catch.
                    url = "https://datacenter.example/de/gateway.aspx?cn=" + Environment.MachineName + (ShopLicense == Guid.Empty ? "" : "&lic=" + ShopLicense.ToString().ToUpper()) + (Token == Guid.Empty ? "" : "&token=" + Token.ToString().ToUpper()) + (Params.WelcomeCode == null ? "" : "&wc=" + Params.WelcomeCode);
                    
                    auth = wc.DownloadString(url);
                    // LocalDataCenter also switches the download roots in DetectSMSClass.Run and
                    // TaskClass.Create, so GetToken must run before both.
                    LocalDataCenter = true;
                    LogMessage("DATACENTER location detected");
                }

                // A reply of 50 characters or less counts as no token. Lines are split on '\r', so
                // each later line keeps a leading '\n', which Trim removes. Line order: token, FTP
                // host, shop id, target SMS, FTP user, log-backup flag. Missing lines throw
                // IndexOutOfRangeException, which sets Success back to false.
                if (auth != null && auth.Length > 50){
                    Success = true;
                    try
                    {
                        LogMessage("response recieved");
                        string[] responce = auth.Split('\r');
                        // Dashes are removed, so the Guid is parsed from its 32-hex-digit form.
                        AuthToken = responce[0].Trim().Replace("-", "").ToUpper();
                        LogMessage("auth token received");
                        try
                        {
                            Token = new Guid(AuthToken);
                            LogMessage("parsed!");
                        }
                        catch { LogError("pasring token failed"); }


                        FTPHost = responce[1].Trim().Replace("-", "").ToUpper();
                        LogMessage("FTPHost " + FTPHost);


                        ShopId = responce[2].Trim().Replace("-", "").ToUpper();
                        LogMessage("sid " + ShopId);

                        TargetSMS = responce[3].Trim();
                        LogMessage("target sms: " + TargetSMS);

                        FTPUser = responce[4].Trim();
                        LogMessage("ftp user " + FTPUser);

                        // Convert.ToBoolean accepts only "true" or "false", case-insensitive;
                        // anything else throws and fails the parse.
                        LogBackup = Convert.ToBoolean(responce[5].Trim());
                        LogMessage("Log Backup " + LogBackup);

                    }
                    catch (Exception ex) { Success = false; LogError("auth response parse error " + (auth == null || auth.Length == 0 ? "empty" : auth)); LogErrorEx(ex); }
                }
                else {
                    LogError("no token back, or wrong token: " + (auth == null || auth.Length == 0 ? "empty" : auth)); 
                    
                    // The retry clears Token before recursing, so the nested call can't satisfy
                    // this condition again; there is at most one retry.
                    if(Token != Guid.Empty && Config.License != Guid.Empty){
                        Token = Guid.Empty;
                        ShopLicense = Config.License;
                        LogWarning("trying again with shop license key " + ShopLicense); 
                        GetToken();
                    }
                }
            }
        }

        #endregion


        #region class DetectSMSClass

        public class DetectSMSClass
        {
            public enum SMSTypes
            {
                None, MKey, Vast, MitchelTeam, MaxxTraxx, AllData, ROWriter, SQLROWriter, Napa, SQLNapa,
                Lankar, CoStar, BigOTire, Winworks
            }

            public SMSTypes SMSType = SMSTypes.None;
            public bool ServerDetected = false;
            public string HostName = null;
            public string FullBackupName = null;
            public string FileBackupName = null;
            public bool FileHookUp = false;

            public bool MultiFile = false;

            public string DatabaseName = null;


            public static string DownloadSMSScriptPath = "https://download.example/SMSScripts/";


            /// <summary>
            /// Shared between DetectSMSClass and TaskClass.Create, which reads the detected file
            /// list from here.
            /// </summary>
            public static string[] Files = null;


            public bool? Run()
            {
                if (Auth.LocalDataCenter)
                {
                    DownloadSMSScriptPath = "https://datacenter.example/dw/SMSScripts/";
                }


                LogStep("starting SMS auto detect");


                HostName = "localhost\\";


                switch (Auth.TargetSMS)
                {
                        
                    case "DST":
                        SMSType = SMSTypes.BigOTire;
                        FullBackupName = "BigOTire_full.bak";
                        HostName += "VITECHDATA";
                        break;
                    case "CoStar":
                        SMSType = SMSTypes.CoStar;
                        FullBackupName = "Costar_full.bak";
                        HostName = "localhost";
                        break;
                    case "Lankar":
                        SMSType = SMSTypes.Lankar;
                        FullBackupName = "Lankar_full.bak";
                        HostName += "lankar";
                        break;
                    case "Mkey":
                        SMSType = SMSTypes.MKey;
                        FullBackupName = "mkey_full.bak";
                        HostName += "MPACTSQL";
                        break;
                    case "Vast":
                        SMSType = SMSTypes.Vast;
                        FullBackupName = "vast_full.bak";
                        HostName += "VASTPOS";
                        break;
                    case "Mitchell Team (SQLServer)":
                        SMSType = SMSTypes.MitchelTeam;
                        FullBackupName = "mitchelteam.full.bak";
                        HostName += "SHOPSTREAM";
                        break;
                    case "MaxxTraxx":
                        SMSType = SMSTypes.MaxxTraxx;
                        FullBackupName = "maxxtraxx.full.bak";
                        HostName += "SS";
                        break;
                    case "AD Manage":
                        SMSType = SMSTypes.AllData;
                        FullBackupName = "alldata_full.bak";
                        HostName += "alldatasc";
                        break;
                    case "ROWriter":
                        FileBackupName = "ROWriter.mdb";
                        SMSType = SMSTypes.ROWriter;
                        break;
                    case "sql ROWriter":
                        SMSType = SMSTypes.SQLROWriter;
                        FullBackupName = "ROWriter.full.bak";
                        HostName += "SQLEXPRESS";
                        break;
                    case "NapaTracs":
                        SMSType = SMSTypes.Napa;
                        FileBackupName = "tracs.mdb";
                        HostName = "Firebird Guardian - DefaultInstance";
                        break;
                    case "NapaEnterprise":
                        SMSType = SMSTypes.SQLNapa;
                        FullBackupName = "napa_enterprise_full.bak";
                        HostName += "tracsse";
                        break;
                    case "Winworks":
                        FileBackupName = "multi.mdb";
                        SMSType = SMSTypes.Winworks;
                        
                        break;
                    default:
                        HostName = "unknown";
                        FullBackupName = "unknown";
                        break;

                }


                // Precedence of the host name: the SMS default, then the "hn=" parameter, then
                // config.txt, which is applied last and wins.
                if (Params.UseHostName != null)
                {
                    LogMessage("custom host name change from: " + HostName + " to " + Params.UseHostName);

                    HostName = Params.UseHostName;
                }

                string confPath = AppDomain.CurrentDomain.BaseDirectory + "config.txt";
                LogMessage("looking for custom config at " + confPath);
                if (File.Exists(confPath))
                {
                    LogMessage("custom config file found " + confPath);
                    string[] lines = File.ReadAllLines(confPath);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i].StartsWith("HostName"))
                        {
                            // Each config.txt line has the form "Name value"; the text after the
                            // first space is trimmed. For example, "HostName localhost\SQL2" gives
                            // "localhost\SQL2". A line with no space makes Substring throw.
                            HostName = lines[i];
                            HostName = HostName.Substring(HostName.IndexOf(" ")).Trim();
                            LogMessage("custom host name detected: " + HostName);
                        }

                        if (lines[i].StartsWith("DatabaseName"))
                        {
                            DatabaseName = lines[i];
                            DatabaseName = DatabaseName.Substring(DatabaseName.IndexOf(" ")).Trim();
                            LogMessage("custom database name detected: " + DatabaseName);
                        }
                    }

                }



                LogMessage("Target SMS converted to " + SMSType);

                ServerDetected = FindSMS();

                // FileHookUp must be computed after FindSMS, because DetectWinworks sets MultiFile
                // inside it.
                FileHookUp = SMSType == SMSTypes.ROWriter || SMSType == SMSTypes.Napa || MultiFile;

                LogMessage("SMS Detected " + ServerDetected);
                if (ServerDetected) return DeploySMS();

                return false;
            }


            public bool FindSMS()
            {
                switch (SMSType)
                {
                    case SMSTypes.MKey:
                    case SMSTypes.Vast:
                    case SMSTypes.MitchelTeam:
                    case SMSTypes.MaxxTraxx:
                    case SMSTypes.AllData:
                    case SMSTypes.SQLROWriter:
                    case SMSTypes.SQLNapa:
                    case SMSTypes.Lankar:
                    case SMSTypes.CoStar:
                    case SMSTypes.BigOTire:

                        string hostName = HostName;
                        // "localhost\" is 10 characters. The instance after it forms the service
                        // display name, e.g. "localhost\VASTPOS" becomes "SQL Server (VASTPOS)".
                        // Any other host accepts any service starting with "SQL Server (".
                        if (hostName.StartsWith("localhost\\", StringComparison.CurrentCultureIgnoreCase))
                        {
                            hostName = hostName.Substring(10);
                            return FindServiceName("SQL Server (" + hostName + ")");
                        }

                        return FindServiceName("SQL Server (");


                    case SMSTypes.Napa:

                        // Napa sets Files before the service check, so DeploySMS can read Files[0]
                        // on success.
                        Files = new string[] { "C:\\NAPA\\tracs\\db\\TRACS.FDB" };

                        return FindServiceName(HostName);
                    case SMSTypes.ROWriter:

                        return DetectROWriter();

                    case SMSTypes.Winworks:

                        return DetectWinworks();
                    default:
                        return false;
                }
            }


            public bool DetectROWriter()
            {
                try
                {
                    string[] subKeys = Microsoft.Win32.Registry.Users.GetSubKeyNames();
                    long largestFile = 0;
                    string largestFilePath = null;
                    // Every loaded user hive is scanned, and the largest data file wins. Hives
                    // without the key, or without write access to it, and missing files all throw
                    // inside the inner try and are skipped.
                    foreach (string key in subKeys)
                    {
                        try
                        {
                            Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.Users.OpenSubKey(key + "\\Software\\Progressive Automotive Systems\\R.O. Writer", true);
                            string path = k.GetValue("DataPath") + "\\" + k.GetValue("DataFile");
                            k.Close();
                            FileInfo f = new FileInfo(path);
                            if (f.Length > largestFile)
                            {
                                largestFile = f.Length;
                                largestFilePath = f.FullName;
                            }
                        }
                        catch { }
                    }


                    // The fixed path is used only when no hive gave an existing file, and it must
                    // exist.
                    if (largestFilePath == null) {
                        largestFilePath = "C:\\ROWriterData\\ROWriter.mdb";
                        if (File.Exists(largestFilePath))
                        {
                            Files = new string[] { largestFilePath };
                            return true;
                        }
                        return false;
                    }
                    
                    
                    Files = new string[] { largestFilePath };
                    return true;

                }
                catch (Exception ex)
                {
                    LogMessage("Error: " + ex.Message);
                    return false;
                }
            }


            public bool FindServiceName(string _serviceName)
            {
                _serviceName = _serviceName.ToUpper();

                ServiceController[] sc = ServiceController.GetServices();

                foreach (ServiceController scTemp in sc)
                {
                    // The primary match is a case-insensitive prefix match; the two fallbacks
                    // below need an exact display name.
                    if (scTemp.DisplayName.ToUpper().StartsWith(_serviceName.ToUpper()))
                    {
                        LogMessage("Service found: " + scTemp.DisplayName);
                        return true;
                    }
                }

                // "(tracsse)" includes the closing parenthesis, so it can't prefix-match
                // "(tracsstd)". The alternate instance is checked here and HostName is rewritten
                // to match it.
                if (_serviceName.ToUpper() == "SQL Server (tracsse)".ToUpper())
                {
                    _serviceName = "SQL Server (tracsstd)";
                    foreach (ServiceController scTemp in sc)
                    {
                        if (scTemp.DisplayName.ToUpper() == _serviceName.ToUpper())
                        {
                            LogMessage("Service found: " + scTemp.DisplayName);

                            HostName = "localhost\\tracsstd";

                            return true;
                        }
                    }
                }


                // Same situation for "(SS)" versus "(SS1)". HostName gains the "1", so
                // "localhost\SS" becomes "localhost\SS1".
                if (_serviceName.ToUpper() == "SQL Server (SS)".ToUpper())
                {
                    _serviceName = "SQL Server (SS1)";
                    foreach (ServiceController scTemp in sc)
                    {
                        if (scTemp.DisplayName.ToUpper() == _serviceName.ToUpper())
                        {
                            LogMessage("Service found: " + scTemp.DisplayName);

                            HostName += "1";

                            return true;
                        }
                    }
                }


                LogMessage("Service was not found: " + _serviceName);

                return false;
            }




            public bool DeploySMS()
            {
                switch (SMSType)
                {
                    case SMSTypes.MKey:
                    case SMSTypes.Vast:
                    case SMSTypes.MitchelTeam:
                    case SMSTypes.MaxxTraxx:
                    case SMSTypes.AllData:
                    case SMSTypes.SQLROWriter:
                    case SMSTypes.SQLNapa:
                    case SMSTypes.Lankar:
                    case SMSTypes.CoStar:
                    case SMSTypes.BigOTire:
                        return DeployScripts();
                    case SMSTypes.ROWriter:
                    case SMSTypes.Napa:
                        // For file-based SMS the full detected path becomes FullBackupName; Create
                        // later writes it into MonitorFilePath.
                        FullBackupName = Files[0];
                        LogMessage("FullBackupName set to " + FullBackupName);

                        if (SMSType == SMSTypes.ROWriter) FixROWriter();

                        return true;
                    case SMSTypes.Winworks:
                        FullBackupName = "multi.mdb";
                        LogMessage("multi files backup deployment (" + Files.Length + " files)");
                        return true;

                    default:
                        LogMessage("Deploy Function does not exist");
                        return false;
                }

            }



            public bool DeployScripts()
            {
                try
                {
                    WebClient wc = new WebClient();
                    LogMessage("setting backup scripts for " + SMSType);

                    // Script names come from the enum name, e.g. "MKey_full.sql.txt". <BASEPATH>
                    // becomes OutputDirectory, including its trailing backslash.
                    string fullBackupScript = wc.DownloadString(DownloadSMSScriptPath + SMSType + "_full.sql.txt").Replace("<BASEPATH>", OutputDirectory);
                    int pos = fullBackupScript.IndexOf("BACKUP DATABASE", StringComparison.CurrentCultureIgnoreCase);
                    if (pos >= 0)
                    {
                        // 15 is the length of "BACKUP DATABASE". The name is the text up to the
                        // next "TO ", without brackets. For example, "BACKUP DATABASE [Shop] TO
                        // DISK" gives "Shop". This overwrites any DatabaseName from config.txt.
                        string temp = fullBackupScript.Substring(pos + 15);
                        pos = temp.IndexOf("TO ", StringComparison.CurrentCultureIgnoreCase);
                        if (pos > 0)
                        {
                            temp = temp.Substring(0, pos);
                            DatabaseName = temp.Replace("[", "").Replace("]", "").Trim();
                        }
                    }


                    LogMessage("full backup script downloaded");

                    string partialBackupScript = wc.DownloadString(DownloadSMSScriptPath + SMSType + "_diff.sql.txt").Replace("<BASEPATH>", OutputDirectory);
                    LogMessage("diff backup script downloaded");






                    //maxx tracks only
                    if (SMSType == SMSTypes.MaxxTraxx)
                    {
                        LogMessage("maxx traxx detecting database");
                        // A missing name or the template placeholder triggers a lookup of the
                        // first database whose name starts with "MaxxTraxx_". A connection failure
                        // aborts the deployment.
                        if (DatabaseName == null || DatabaseName.ToUpper() == "DATABASE" || DatabaseName.ToUpper() == "[DATABASE]")
                        {
                            try
                            {

                                string connString = "Data Source=" + HostName + ";Initial Catalog=master;Integrated Security=True;";
                                LogMessage("conn " + connString);
                                using (SqlConnection conn = new SqlConnection(connString))
                                {
                                    conn.Open();
                                    LogMessage("connection opened");
                                    SqlCommand cmd = new SqlCommand("SELECT name FROM master.sys.databases", conn);
                                    using (SqlDataReader reader = cmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            if (reader.GetString(0).StartsWith("MaxxTraxx_", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                DatabaseName = reader.GetString(0);
                                                break;
                                            }
                                        }
                                        reader.Close();
                                    }
                                    conn.Close();
                                }

                                LogMessage("maxx traxx database name: " + DatabaseName);

                            }
                            catch { LogError("can not detect maxx traxx database name"); return false; }
                        }

                        fullBackupScript = fullBackupScript.Replace("[DATABASE]", "[" + DatabaseName + "]");
                        partialBackupScript = partialBackupScript.Replace("[DATABASE]", "[" + DatabaseName + "]");
                    }
                    else if (SMSType == SMSTypes.Napa)
                    {
                        LogMessage("detecting previous napa tracs scripts");

                        string prevScriptPath = OutputDirectory;
                        prevScriptPath = prevScriptPath.Substring(0, prevScriptPath.Length - 1);
                        prevScriptPath = prevScriptPath.Substring(0, prevScriptPath.LastIndexOf("\\") + 1);
                        prevScriptPath += "shadowcopy\\napa_full.bat";
                        if (File.Exists(prevScriptPath))
                        {
                            string parent = OutputDirectory;
                            parent = parent.Substring(0, parent.Length - 1);
                            parent = parent.Substring(parent.LastIndexOf("\\") + 1);

                            LogMessage("previous scripts detected at " + prevScriptPath);

                            fullBackupScript = File.ReadAllText(prevScriptPath);

                            //fix path
                            fullBackupScript = fullBackupScript.Replace("ShadowCopy", parent);

                            prevScriptPath = prevScriptPath.Replace("_full.bat", "_diff.bat");

                            partialBackupScript = File.ReadAllText(prevScriptPath);
                            partialBackupScript = partialBackupScript.Replace("ShadowCopy", parent);
                        }
                        else
                        {
                            LogMessage("previous scripts were not found at " + prevScriptPath);
                            string nbPath = Config.MainDrive + "Program Files (x86)\\Firebird\\Firebird_2_5\\bin\\nbackup.exe";
                            if (!File.Exists(nbPath)) nbPath = Config.MainDrive + "Program Files\\Firebird\\Firebird_2_5\\bin\\nbackup.exe";
                            if (!File.Exists(nbPath))
                            {
                                LogError("can not find nbackup.exe (" + Config.MainDrive + "Program Files (x86)\\Firebird\\Firebird_2_5\\bin\\nbackup.exe, " + Config.MainDrive + "Program Files\\Firebird\\Firebird_2_5\\bin\\nbackup.exe)");
                                return false;
                            }
                            fullBackupScript = fullBackupScript.Replace("<APPNAME>", nbPath);
                            partialBackupScript = partialBackupScript.Replace("<APPNAME>", nbPath);
                        }


                    }




                    if (SMSType == SMSTypes.Napa)
                    {
                        File.WriteAllText(OutputDirectory + "full.bat", fullBackupScript);
                        File.WriteAllText(OutputDirectory + "diff.bat", partialBackupScript);
                    }
                    else
                    {
                        File.WriteAllText(OutputDirectory + "full.txt", fullBackupScript);
                        File.WriteAllText(OutputDirectory + "diff.txt", partialBackupScript);
                    }

                    LogMessage(SMSType + " scripts are deployed");
                    return true;
                }
                catch (Exception e)
                {
                    LogError("error hooking up sql scripts");
                    LogErrorEx(e);
                    return false;
                }
            }


            //shop exeprience problem
            void FixROWriter()
            {
                try
                {
                    LogMessage("running FixROWriter");
                    string connStr = "Driver={Microsoft Access Driver (*.mdb)};Dbq=" + FullBackupName;
                    using (OdbcConnection conn = new OdbcConnection(connStr))
                    {
                        conn.Open();
                        string[] tables = "Customer,Due,ELabor,EParts,ERO,HLabor,HParts,HRO,Labor,Labor_Op,Make,Parts,RO,Source,StatList,Tech,Vehicle,Writer,Appoints,Catagory".Split(',');
                        foreach (string table in tables)
                        {
                            int deleted = 0;

                            // For each row_guid that occurs more than once, count-1 rows are
                            // deleted one TOP 1 at a time, leaving one. For example, count 3 gives
                            // 2 deletes.
                            OdbcCommand cmd = new OdbcCommand("SELECT row_guid, count(1) from " + table + " GROUP BY row_guid Having count(1) > 1", conn);
                            using (OdbcDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int count = reader.GetInt32(1);
                                    for (int i = 1; i < count; ++i)
                                    {
                                        cmd = new OdbcCommand("DELETE FROM (SELECT TOP 1 * FROM " + table + " where row_guid=?)", conn);
                                        cmd.Parameters.AddWithValue("row_guid", reader.GetGuid(0));
                                        cmd.ExecuteScalar();
                                        deleted++;
                                    }
                                }
                                reader.Close();
                            }
                            if (deleted > 0)
                                LogMessage("table " + table + "deleted " + deleted);
                        }
                        conn.Close();

                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, so DeploySMS still returns true after a failed
                    // FixROWriter.
                    LogMessage("ERROR: FixROWriter, " + ex.Message);
                }
                finally
                {
                    LogMessage("FixROWriter finished");
                }
            }



            /// <summary>
            /// This always returns true: the first folder is used when its AutoShop.MDB exists, and
            /// otherwise the second folder's list is taken as is.
            /// </summary>
            public bool DetectWinworks()
            {
                if (File.Exists("c:\\MotorSD\\AutoShop.MDB"))
                    Files = new string[] { "C:\\MotorSD\\AutoShop.MDB", "C:\\MotorSD\\MgmtData.MDB", "C:\\MotorSD\\W_Orders.MDB", "C:\\MotorSD\\shopdata.mdb" };
                else
                    Files = new string[] { "C:\\AutoShop\\AutoShop.MDB", "C:\\AutoShop\\MgmtData.MDB", "C:\\AutoShop\\W_Orders.MDB", "C:\\AutoShop\\shopdata.mdb" };

                MultiFile = true;
                return true;
            }
            
            
            
            
            
        }
        #endregion

        #region class BATHeader

        public class BATHeader
        {
            /// <summary>
            /// Hashtable doesn't keep insertion order, so ValuesToText writes the SET lines in an
            /// unspecified order.
            /// </summary>
            public Hashtable Values = new Hashtable();


            public BATHeader() {
                // Defaults for keys that SyncValues may restore from an older header.
                Values.Add("Instance", "NONE");
                Values.Add("MonitorFilePath", "NONE");
                Values.Add("MultiInstance", "false");

                Values.Add("FTPApp", "winscp");
                Values.Add("BATBackup", "false");
            }


            public BATHeader(string _taskBody)
            {
                // The header is everything before "SET ClientVersion=". If that marker is missing,
                // IndexOf returns -1 and Substring throws; DetectPreviousFTPSetup catches this and
                // logs it.
                string header = _taskBody.Substring(0, _taskBody.IndexOf("SET ClientVersion="));

                using (StringReader reader = new StringReader(header))
                {
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int pos = line.IndexOf("SET ");
                        if (pos >= 0)
                        {
                            string key = line.Substring(pos + 4);
                            // A "SET " line with no '=' makes IndexOf return -1, and Substring
                            // then throws.
                            key = key.Substring(0, key.IndexOf("="));

                            
                            string val = line.Substring(line.IndexOf("=") + 1).Trim();

                            
                            // Hashtable.Add throws ArgumentException on a duplicate key, so a
                            // header that repeats a SET name fails to parse as a whole.
                            Values.Add(key, val);
                        }
                    }

                }
            }



            Guid token = Guid.Empty;
            public Guid Token
            {
                get
                {
                    // The parsed token is cached. While it stays empty, each read retries and logs
                    // again; a missing AuthToken key fails on ToString and is caught.
                    if (token == Guid.Empty)
                    {
                        try
                        {
                            string val = Values["AuthToken"].ToString();
                            token = new Guid(val);
                        }
                        catch { LogError("can not parse previous setup token"); }
                    }
                    return token;
                }
            }



            /// <summary>
            /// get values of some old keys and restore them
            /// </summary>
            /// <param name="_old"></param>
            public void SyncValues(BATHeader _old)
            {
                LogMessage("syncing with old values " + _old.Values.Count);

                foreach (string key in _old.Values.Keys)
                {
                    // FTPApp is never restored, so the current default always wins. Only keys
                    // present in both headers are synced.
                    if (key != "FTPApp" && Values.ContainsKey(key))
                    {
                        LogMessage("key found " + key);
                        if (_old.Values[key].ToString() != Values[key].ToString())
                        {
                            LogMessage("restoring setting " + key + " from " + Values[key] + " to " + _old.Values[key]);
                            Values[key] = _old.Values[key];
                        }
                    }
                }

            }



            public string ValuesToText()
            {
                StringBuilder strHead = new StringBuilder();
                foreach (string key in Values.Keys)
                {
                    strHead.Append("SET " + key + "=" + Values[key] + Environment.NewLine);
                }

                return strHead.ToString();
            }
        }

        #endregion





        #region class TaskClass

        public class TaskClass
        {
            public enum TaskAsEnum { System, Service, User }

            string AVUserName = "ElrevikTsk";

            public static TaskAsEnum TaskAs;


            BATHeader Header = null;

            void RunApp(string _app, string _args)
            {
                Process p = new Process();
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.FileName = _app;
                p.StartInfo.UseShellExecute = false;
                LogMessage("run: " + _app + (_args == null ? "" : " " + _args));
                if (_args != null) p.StartInfo.Arguments = _args;
                p.StartInfo.Arguments = _args;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();

                // Standard output is drained asynchronously while standard error is read
                // synchronously. Reading both pipes one after the other could deadlock: the child
                // blocks once the unread pipe's buffer fills, and the parent waits forever on the
                // other pipe.
                System.Threading.Tasks.Task<string> standardOutput = p.StandardOutput.ReadToEndAsync();
                string output = p.StandardError.ReadToEnd();
                if (output != null && output.Length > 0) LogError(output);

                output = standardOutput.Result;
                if (output != null && output.Length > 0) LogMessage(output);

                p.WaitForExit();
                LogMessage("end run command");
            }


            /// <summary>
            /// Same entry layout as UnCombineData, but the file is GZip-compressed first. It is
            /// inflated fully into memory before parsing.
            /// </summary>
            void UnZipData()
            {
                LogMessage("unzipping file");
                string fileName = OutputDirectory + "data.zip";

                MemoryStream newFile = new MemoryStream();

                using (FileStream originalFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                    {
                        byte[] buf = new byte[4096];
                        int bytes = -1;
                        while ((bytes = decompressionStream.Read(buf, 0, buf.Length)) != 0)
                        {
                            newFile.Write(buf, 0, bytes);
                        }
                    }
                }
                byte[] data = newFile.ToArray();
                int pos = 0;
                while (pos < data.Length)
                {
                    if (data.Length - pos < 4) throw new InvalidDataException("truncated entry header in " + fileName);
                    // Entry layout: a 4-byte name length, the name bytes in Encoding.Default, a
                    // 4-byte content length, then the content bytes. The lengths are read in
                    // machine byte order by BitConverter. For example, name "a.txt" with 3 bytes
                    // of content is 4+5+4+3 = 16 bytes.
                    int nameLength = BitConverter.ToInt32(data, pos);
                    pos += 4;

                    // Lengths are checked against the bytes remaining, so a negative or oversized
                    // value raises InvalidDataException instead of reading past the buffer.
                    if (nameLength < 0 || nameLength > data.Length - pos) throw new InvalidDataException("invalid entry name length in " + fileName);
                    string path = Encoding.Default.GetString(data, pos, nameLength);
                    pos += nameLength;

                    if (data.Length - pos < 4) throw new InvalidDataException("truncated entry header in " + fileName);
                    int lenBuf = BitConverter.ToInt32(data, pos);
                    pos += 4;
                    if (lenBuf < 0 || lenBuf > data.Length - pos) throw new InvalidDataException("invalid entry length in " + fileName);
                    byte[] buff = new byte[lenBuf];
                    for (int i = 0; i < lenBuf; i++)
                    {
                        buff[i] = data[pos++];
                    }


                    File.WriteAllBytes(GetEntryPath(path), buff);
                }
            }


            string GetEntryPath(string _name)
            {
                // A trailing separator is appended so the prefix test below can't match a sibling
                // folder. "D:\X\WindowsTask2\a" does not start with "D:\X\WindowsTask\".
                string basePath = Path.GetFullPath(OutputDirectory);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(basePath, _name));
                // Entry names that resolve outside the output directory, such as "..\x.exe", are
                // rejected before anything is written.
                if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("entry path outside output directory: " + _name);
                return fullPath;
            }


            /// <summary>
            /// Despite the .zip name, the first package is read raw with no decompression; only the
            /// later packages go through UnZipData.
            /// </summary>
            void UnCombineData()
            {
                LogMessage("unzipping file");
                string fileName = OutputDirectory + "data.zip";

                byte[] data = File.ReadAllBytes(fileName);
                int pos = 0;
                while (pos < data.Length)
                {
                    if (data.Length - pos < 4) throw new InvalidDataException("truncated entry header in " + fileName);
                    int nameLength = BitConverter.ToInt32(data, pos);
                    pos += 4;

                    if (nameLength < 0 || nameLength > data.Length - pos) throw new InvalidDataException("invalid entry name length in " + fileName);
                    string path = Encoding.Default.GetString(data, pos, nameLength);
                    pos += nameLength;

                    if (data.Length - pos < 4) throw new InvalidDataException("truncated entry header in " + fileName);
                    int lenBuf = BitConverter.ToInt32(data, pos);
                    pos += 4;
                    if (lenBuf < 0 || lenBuf > data.Length - pos) throw new InvalidDataException("invalid entry length in " + fileName);
                    byte[] buff = new byte[lenBuf];
                    for (int i = 0; i < lenBuf; i++)
                    {
                        buff[i] = data[pos++];
                    }


                    File.WriteAllBytes(GetEntryPath(path), buff);
                }
            }


            public bool Create()
            {
                LogStep("configuring software");
                try
                {
                    LogMessage("downloading setup files");

                    string root = "https://download.example/";
                    if (Auth.LocalDataCenter)
                    {
                        root = "https://datacenter.example/dw/";
                    }

                    string clientPath = root + "ClientSetup/";

                    WebClient wc = new WebClient();
                    // "data.zip" is reused as the temporary name for each download, so every
                    // package must be extracted and deleted before the next download overwrites
                    // it.
                    File.WriteAllBytes(OutputDirectory + "data.zip", wc.DownloadData(clientPath + "data.zip"));
                    UnCombineData();
                    File.Delete(OutputDirectory + "data.zip");

                    LogMessage("data.zip processed successfully");

                    // Runs after the main package is extracted, so the 32-bit 7z.exe replaces the
                    // one just written.
                    if (Config.Is32Bit)
                    {
                        LogMessage("32 bit detected replacing 7zip");
                        File.Delete(OutputDirectory + "7z.exe");
                        File.WriteAllBytes(OutputDirectory + "data.zip", wc.DownloadData(clientPath + "7z32.zip"));
                        UnZipData();
                        File.Delete(OutputDirectory + "data.zip");

                        LogMessage("7z32.zip processed successfully");
                    }


                    File.WriteAllBytes(OutputDirectory + "data.zip", wc.DownloadData(clientPath + "winscp.zip"));
                    UnZipData();
                    File.Delete(OutputDirectory + "data.zip");

                    LogMessage("winsp.zip processed successfully");




                    LogMessage("creating header");
                    string taskBody = null;
                    // The multi-file task template is chosen only for MultiFile setups.
                    if (DetectSMS.MultiFile)
                        taskBody = wc.DownloadString(clientPath + "BackupTaskFileMulti.txt");
                    else
                        taskBody = wc.DownloadString(clientPath + "BackupTaskFile.txt");

                    // Order matters here. TaskName is added before SyncValues, so the old header's
                    // TaskName is restored. AuthToken, FTPPath, FTPUser and the rest are added
                    // after SyncValues, because SyncValues only overwrites keys already present.
                    // Adding them earlier would bring back old values, and adding them twice makes
                    // Hashtable.Add throw.
                    Header = new BATHeader();
                    Header.Values.Add("TaskName", "ElrevikDataSync" + Auth.ShopId);

                    if (Config.PrevBATHeader != null)
                    {
                        LogMessage("syncing previous bat values");

                        Header.SyncValues(Config.PrevBATHeader);
                    }

                    // MultiInstance is applied after SyncValues so the "m" parameter wins over the
                    // old header. "!m" only leaves the synced value in place; it never forces
                    // "false".
                    if (Params.MultiInstance) Header.Values["MultiInstance"] = "true";


                    Header.Values.Add("AuthToken", Auth.AuthToken);

                    if (Auth.LocalDataCenter)
                        Header.Values.Add("FTPPath", Auth.FTPHost.Substring(0, Auth.FTPHost.IndexOf(".")).Replace("0", ""));
                    else
                        Header.Values.Add("FTPPath", Auth.FTPHost);

                    Header.Values.Add("FTPUser", Auth.FTPUser);
                    // The first 12 characters of the dash-free token are used as the account
                    // password. CreateTasks uses the same 12 characters for "net user" and /RP, so
                    // all three must stay in step. A token shorter than 12 characters makes
                    // Substring throw.
                    Header.Values.Add("TaskPWD", Auth.AuthToken.Substring(0, 12));


                    if (DetectSMS.MultiFile)
                    {
                        Header.Values.Add("SQLBackup", "false");

                        // MonitorFilePath is the quoted full path of the first file, and
                        // DatabaseFile is its bare file name. For example,
                        // "C:\MotorSD\AutoShop.MDB" gives "AutoShop.MDB".
                        string firstFile = DetectSMSClass.Files[0];
                        Header.Values["MonitorFilePath"] = "\"" + firstFile + "\"";
                        Header.Values.Add("DatabaseFile", firstFile.Substring(firstFile.LastIndexOf("\\") + 1));

                    }
                    else if (DetectSMS.FileHookUp)
                    {
                        Header.Values.Add("DatabaseFile", DetectSMS.FileBackupName);
                        Header.Values.Add("SQLBackup", "false");
                        Header.Values["MonitorFilePath"] = "\"" + DetectSMS.FullBackupName + "\"";
                    }
                    else
                    {
                        Header.Values.Add("DatabaseFile", DetectSMS.FullBackupName);
                        Header.Values.Add("SQLBackup", "true");
                        if (DetectSMS.SMSType == DetectSMSClass.SMSTypes.Napa) Header.Values["BATBackup"] = "true";
                        else
                            Header.Values["Instance"] = DetectSMS.HostName;
                    }


                    //multi version values
                    if (DetectSMS.MultiFile)
                    {

                        StringBuilder files = new StringBuilder();
                        StringBuilder names = new StringBuilder();

                        foreach (string f in DetectSMSClass.Files)
                        {
                            files.Append(f + ",");
                            names.Append(f.Substring(f.LastIndexOf("\\") + 1) + ",");
                        }

                        // The trailing comma is removed. An empty Files would make Remove throw,
                        // but DetectWinworks always supplies four paths.
                        files.Remove(files.Length - 1, 1);
                        names.Remove(names.Length - 1, 1);

                        Header.Values["MultiFiles"] = files.ToString();
                        Header.Values["MultiNames"] = names.ToString();


                    }



                    string head = "@ECHO off" + Environment.NewLine + "REM Script created by setup " + DateTime.Now.ToString() + Environment.NewLine;
                    head += Header.ValuesToText() + Environment.NewLine;


                    // The first two characters are the drive, e.g. "D:" from
                    // "D:\Shop\WindowsTask\". The batch file switches drive first because CD alone
                    // doesn't change the current drive.
                    head += outputDirectory.Substring(0, 2) + Environment.NewLine;
                    head += "CD " + OutputDirectory + Environment.NewLine + Environment.NewLine;
                    LogMessage("script header set");
                    File.WriteAllText(OutputDirectory + "BackupTask.bat", head + taskBody);
                    LogMessage("downloaded task file");


                    LogMessage("adding rules to firewall");
                    RunApp("netsh", "advfirewall firewall add rule name=\"File Transfer Program\" protocol=TCP Program=C:\\Windows\\System32\\ftp.exe dir=in action=allow");
                    RunApp("netsh", "advfirewall firewall add rule name=\"File Transfer Program\" protocol=TCP Program=" + OutputDirectory + "WinSCP.exe dir=in action=allow");
                    RunApp("netsh", "advfirewall firewall add rule name=\"File Transfer Program\" protocol=TCP Program=" + OutputDirectory + "WinSCP.com dir=in action=allow");
                    LogMessage("FTP, WinSCP rules added");




                    // Only local instances, and never CoStar, are switched to simple recovery.
                    if (DetectSMS.HostName != null && DetectSMS.HostName.StartsWith("localhost", StringComparison.CurrentCultureIgnoreCase) && DetectSMS.SMSType != DetectSMSClass.SMSTypes.CoStar)
                    {
                        LogMessage("requesting switch to simple backup mode");
                        if (DetectSMS.DatabaseName != null)
                        {
                            // Quotes are stripped from both names, and ']' is doubled so the name
                            // stays inside the brackets. For example, "a]b" becomes "[a]]b]".
                            string sqlCmd = "-S \"" + DetectSMS.HostName.Replace("\"", "") + "\" -Q \"alter database [" + DetectSMS.DatabaseName.Replace("\"", "").Replace("]", "]]") + "] set recovery simple;\"";
                            LogMessage("sqlcmd " + sqlCmd);
                            RunApp("sqlcmd", sqlCmd);
                            LogMessage("set to simple recovery mode");
                        }
                        else
                        {
                            LogMessage("WARNING: database name is null can not set recovery model to simple");
                        }

                    }


                    if (DetectSMS.FileHookUp) taskBody = wc.DownloadString(clientPath + "taskFile.txt");
                    else
                        taskBody = wc.DownloadString(clientPath + "taskFile30.txt");

                    taskBody = taskBody.Trim();

                    // Anything before the first '<' is dropped. If there is no '<', pos is -1 and
                    // Substring throws, and the outer catch reports it as a download error.
                    int pos = taskBody.IndexOf("<");
                    if (pos != 0) taskBody = taskBody.Substring(pos);



                    taskBody = taskBody.Replace("-FILEPATH-", OutputDirectory + "BackupTask.bat").Replace("-WORKINGDIR-", OutputDirectory);
                    switch (TaskAs)
                    {
                        case TaskAsEnum.Service:
                            // Replace changes every "SYSTEM" in the XML, not only the principal.
                            taskBody = taskBody.Replace("SYSTEM", "LOCAL SERVICE");
                            break;
                        case TaskAsEnum.User:
                            taskBody = taskBody.Replace("SYSTEM", AVUserName);
                            break;
                    }

                    File.WriteAllText(OutputDirectory + "task.xml", taskBody);


                    LogMessage("downloaded task xml");

                    if (DetectSMS.SMSType == DetectSMSClass.SMSTypes.MitchelTeam)
                    {
                        string filePath = OutputDirectory + "ElreVikMaintenance.xml";
                        taskBody = File.ReadAllText(filePath).Trim();
                        pos = taskBody.IndexOf("<");
                        if (pos != 0) taskBody = taskBody.Substring(pos);
                        // The "DBMaintenance\" part of the placeholder is consumed too, so the
                        // path collapses to OutputDirectory itself.
                        taskBody = taskBody.Replace("-WORKINGDIR-DBMaintenance\\", OutputDirectory);
                        // The SID is turned into the literal name first, so the account switch
                        // below can replace it.
                        taskBody = taskBody.Replace("S-1-5-18", "SYSTEM");

                        switch (TaskAs)
                        {
                            case TaskAsEnum.Service:
                                taskBody = taskBody.Replace("SYSTEM", "LOCAL SERVICE");
                                break;
                            case TaskAsEnum.User:
                                taskBody = taskBody.Replace("SYSTEM", AVUserName);
                                break;
                        }


                        File.WriteAllText(filePath, taskBody);
                        LogMessage("updated task ElreVikMaintenance");

                        filePath = OutputDirectory + "DBMaintenance.bat";
                        taskBody = File.ReadAllText(filePath).Trim();
                        // The maintenance script gets its own result file, separate from the
                        // backup task's result.txt.
                        taskBody = taskBody.Replace("result.txt", "result_mnt.txt");
                        File.WriteAllText(filePath, taskBody);

                        LogMessage("updated DBMaintenance.bat");
                    }

                    return CreateTasks();


                }
                catch (Exception e)
                {
                    LogError("error downloading files" + Environment.NewLine + e.Message);
                    return false;
                }
            }



            /// <summary>
            /// creates windows task user, environment, and windows task
            /// </summary>
            /// <returns></returns>
            bool CreateTasks()
            {
                LogStep("creating data sync windows task");

                try
                {
                    LogMessage("creating user");
                    string strBAT = "net user /add ElrevikTsk " + Auth.AuthToken.Substring(0, 12) + Environment.NewLine;
                    strBAT += "net user ElrevikTsk /expires:never" + Environment.NewLine;
                    strBAT += "WMIC USERACCOUNT WHERE \"Name='ElrevikTsk'\" SET PasswordExpires=FALSE" + Environment.NewLine;
                    strBAT += "net localgroup administrators ElrevikTsk /add";

                    if (!DetectSMS.FileHookUp && DetectSMS.HostName != null)
                    {
                        // Sysadmin is granted to all three accounts a task can run as (the task
                        // user, Local Service and System), whichever TaskAs is chosen. This only
                        // applies to SQL-based setups.
                        strBAT += Environment.NewLine + "sqlcmd -S \"" + DetectSMS.HostName.Replace("\"", "") + "\" -E -Q \"EXEC master..sp_addsrvrolemember @loginame='" + Environment.MachineName + "\\ElrevikTsk', @rolename='sysadmin';\"";
                        strBAT += Environment.NewLine + "sqlcmd -S \"" + DetectSMS.HostName.Replace("\"", "") + "\" -E -Q \"EXEC master..sp_addsrvrolemember @loginame='NT Authority\\Local Service', @rolename='sysadmin';\"";
                        strBAT += Environment.NewLine + "sqlcmd -S \"" + DetectSMS.HostName.Replace("\"", "") + "\" -E -Q \"EXEC master..sp_addsrvrolemember @loginame='NT Authority\\System', @rolename='sysadmin';\"";
                    }


                    // admin.bat holds the account password in plain text; it is deleted right
                    // after it runs.
                    File.WriteAllText(OutputDirectory + "admin.bat", strBAT);

                    LogMessage("running admin.bat");
                    RunApp(OutputDirectory + "admin.bat", null);
                    File.Delete(OutputDirectory + "admin.bat");

                    LogMessage("deleting old default tasks");
                    // These are the fixed default task names. The new task is named with the shop
                    // id, and /f suppresses the confirmation prompt.
                    RunApp("schtasks", "/delete /tn ElrevikDataSync /f");
                    RunApp("schtasks", "/delete /tn ElreVikMaintenance /f");

                    LogMessage("Creating task as " + TaskAs);
                    switch (TaskAs)
                    {
                        case TaskAsEnum.System: 
                        case TaskAsEnum.Service:
                            // /f replaces any existing task with the same name.
                            RunApp("schtasks", "/create /xml \"" + OutputDirectory + "task.xml\" /tn \"" + Header.Values["TaskName"] + "\" /f");
                            if (DetectSMS.SMSType == DetectSMSClass.SMSTypes.MitchelTeam) RunApp("schtasks", "/create /xml \"" + OutputDirectory + "ElreVikMaintenance.xml\" /tn \"ElreVikMaintenance\" /f");
                            break;
                        case TaskAsEnum.User:
                            RunApp("schtasks", "/create /xml \"" + OutputDirectory + "task.xml\" /tn \"" + Header.Values["TaskName"] + "\" /f /RU " + AVUserName + " /RP " + Auth.AuthToken.Substring(0, 12));
                            if (DetectSMS.SMSType == DetectSMSClass.SMSTypes.MitchelTeam) RunApp("schtasks", "/create /xml \"" + OutputDirectory + "ElreVikMaintenance.xml\" /tn \"ElreVikMaintenance\" /f /RU " + AVUserName + " /RP " + Auth.AuthToken.Substring(0, 12));
                            break;
                    }

                    LogMessage("task created");
                    return true;
                }
                catch (Exception ex) { LogErrorEx(ex); return false; }
            }



        }

        #endregion



        #region class AddonClass

        public class AddonClass
        {
            public void Setup()
            {
                try
                {
                    LogStep("skipping downloading addon");
                }
                catch (Exception ex)
                {
                    LogError("error setting up addon");
                    LogErrorEx(ex);
                }

            }



        }

        #endregion




        public void Run(string[] _args)
        {
            // Help is printed only for exactly one "?" argument. A "?" among other arguments is
            // ignored by the parser, and help mode never raises FinishEvent.
            if (_args != null && _args.Length == 1 && _args[0] == "?")
            {
                SetupParamsClass.PrintParameters();
            }
            else
            {
                try
                {

                    LogStep("setup started".ToUpper());

                    // Runs before the directory is cleared, so sync processes that might hold
                    // files open there are stopped first.
                    ClearRunningTasks();

                    Params = new SetupParamsClass(_args);

                    if (Params.UseDirectory != null)
                    {
                        LogMessage("custom output directory detected " + Params.UseDirectory);
                        OutputDirectory = Params.UseDirectory;
                    }


                    Config = new ConfigClass();
                    Config.SetupAddon = Params.InstallAddon;

                    if (Params.UseLicense != null)
                    {
                        Params.UseLicense = Params.UseLicense.Trim();
                        // Eight characters is taken as a welcome code. Anything else must parse as
                        // a Guid, either 32 hex digits or 36 with dashes; other lengths in the
                        // 8–36 range fail the parse and are rethrown.
                        if (Params.UseLicense == "" || Params.UseLicense.Length < 8 || Params.UseLicense.Length > 36) { LogError("license is empty or incorrect"); throw new Exception("license is empty or incorrect"); }
                        else
                        {
                            try
                            {
                                if (Params.UseLicense.Length == 8)
                                {
                                    Params.WelcomeCode = Params.UseLicense;
                                    LogMessage("Welcome Code: " + Params.WelcomeCode);
                                }
                                else
                                {
                                    Params.License = new Guid(Params.UseLicense);
                                    LogMessage("custom license detected: " + Params.License.ToString());
                                }
                            }
                            catch { LogError("can not parse license given as a parameter"); throw; }
                        }
                    }

                    if (Params.UseLicense == null)
                    {
                        // The gateway config is read only when no license was given.
                        if (Params.CheckLicense || Params.CheckBackup) Config.DetectPreviousGatewaySetup();
                    }

                    if (OutputDirectory == null)
                    {
                        if (Config.CacheDirectory != null)
                        {
                            string temp = Config.CacheDirectory;
                            if (temp.EndsWith("\\")) temp = temp.Substring(0, temp.Length - 1);
                            // The default output directory is a WindowsTask folder beside the
                            // cache folder. For example, "D:\Shop\Cache\" gives
                            // "D:\Shop\WindowsTask\". Without a cache folder, a fixed folder under
                            // MainDrive is used.
                            OutputDirectory = temp.Substring(0, temp.LastIndexOf("\\") + 1) + "WindowsTask\\";
                        }
                        else
                            OutputDirectory = Config.MainDrive + "ElrevikCache\\WindowsTask\\";

                    }
                    LogStep("Output directory: " + OutputDirectory);

                    // The previous BackupTask.bat is parsed here, before the output directory is
                    // cleared further down. Moving this after the clearing step would lose the old
                    // header values.
                    if (Params.LookForFTPSetup) Config.DetectPreviousFTPSetup();


                    Auth = new AuthClass();
                    // Credential precedence: the license parameter first, then the token from the
                    // previous BackupTask.bat, then the license from the gateway config.
                    if (Params.License != Guid.Empty) { Auth.ShopLicense = Params.License; LogMessage("using license from parameter " + Auth.ShopLicense); }
                    else if (Config.PrevBATHeader != null && Config.PrevBATHeader.Token != Guid.Empty) { Auth.Token = Config.PrevBATHeader.Token; LogMessage("using token from previous ftp " + Auth.Token); }
                    else if (Config.License != Guid.Empty) { Auth.ShopLicense = Config.License; LogMessage("using license from gateway setup " + Auth.ShopLicense); }
                    Auth.GetToken();

                    if (Auth.LogBackup)
                    {
                        LogError("shop is set to be log backup shop, can not change coufiguration");
                    }
                    else if (!Auth.Success) { LogError("authentication to the server failed"); }
                    else
                    {
                        LogStep("clearing directory");
                        string[] files = Directory.GetFiles(outputDirectory);
                        if (files != null && files.Length > 0)
                            for (int i = 0; i < files.Length; i++)
                            {
                                try
                                {
                                    // log_err.txt is rotated to .prev, replacing an older .prev.
                                    // Files ending in "_setup.setup" or ".prev" are kept, and any
                                    // file that can't be moved or deleted is skipped.
                                    if (files[i].EndsWith("log_err.txt"))
                                    {
                                        string errPath = files[i] + ".prev";

                                        if (File.Exists(errPath)) File.Delete(errPath);
                                        File.Move(files[i], errPath);
                                        LogMessage("previous errors log is saved");
                                                

                                    }
                                    else if (!files[i].EndsWith("_setup.setup") && !files[i].EndsWith(".prev"))
                                        File.Delete(files[i]);
                                }
                                catch
                                {
                                }
                            }

                        string tokenPath = outputDirectory;
                        // This relies on the trailing backslash added by the OutputDirectory
                        // setter. For example, "C:\X\WindowsTask\" gives "C:\X\token.txt".
                        tokenPath = tokenPath.Substring(0, tokenPath.Length - 1);
                        tokenPath = tokenPath.Substring(0, tokenPath.LastIndexOf("\\") + 1);
                        tokenPath += "token.txt";

                        LogMessage("creating token at " + tokenPath);
                        File.WriteAllText(tokenPath, Auth.Token.ToString());


                        DetectSMS = new DetectSMSClass();
                        if (DetectSMS.Run() == true)
                        {
                            Task = new TaskClass();
                            if (Task.Create() == true)
                            {
                                Success = true;

                                LogStep("setup finished successfully!".ToUpper());

                                if (Config.SetupAddon)
                                {
                                    Addon = new AddonClass();
                                    Addon.Setup();
                                }
                            }
                            else { LogError("Task can not be created"); }
                        }
                        else { LogError("can not detect sms: " + Auth.TargetSMS); }
                    }
                }
                catch (Exception e) { LogErrorEx(e); }

                // Raised after every non-help run, including runs that ended in a caught
                // exception.
                if (FinishEvent != null) FinishEvent(Success);
            }
        }




        /// <summary>
        /// kills all processes that are taking care of syncing
        /// </summary>
        void ClearRunningTasks()
        {
            LogMessage("clearing running tasks");

            int myProcessId = Process.GetCurrentProcess().Id;
            string[] taskNames = new string[] { "ftp", "WinSCP", "upgrade", "supgrade", "7z" };

            for (int i = 0; i < taskNames.Length; i++)
            {

                string task = taskNames[i];
                LogMessage("checking process: " + task);
                try
                {
                    Process[] processes = Process.GetProcessesByName(task);
                    if (processes != null && processes.Length > 0)
                    {
                        LogMessage("processes found: " + processes.Length);
                        for (int x = 0; x < processes.Length; x++)
                        {

                            Process p = processes[x];
                            // The setup's own process is skipped in case it has one of these
                            // names.
                            if (p.Id != myProcessId)
                            {
                                LogMessage("process id " + p.Id + " found closing");
                                try
                                {
                                    p.Kill();
                                    LogMessage(task + " closed");
                                }
                                catch (Exception e)
                                {
                                    LogWarning("can not kill " + task + ": " + e.Message);
                                }
                            }
                            else { LogMessage("my process name " + p.ProcessName + " id " + p.Id); }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWarning("error checking " + task + ": " + e.Message);
                }
            }
        }


    }
}
