/*
 * Reads and writes a key=value settings file in a subfolder of the user's Documents folder, and
 * uses those settings to place calls through a desk phone's HTTP interface. MainTryCall cleans the
 * selected text with RetrNumber, picks a URL pattern by the stored model, and sends one
 * authenticated GET. GetValConfig rereads the whole file on each lookup, and WriteVal rewrites
 * every key at once through WriteConfig. The named-mutex helpers expect SetMyMutex, then
 * CheckMutex, then ReleaseMutex. Other helpers migrate the older .txt file, detect a first run,
 * format MAC addresses and query a licence URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.NetworkInformation;
namespace Utility
{
    public static class Goodies   
    {
        public const string FCONFIGNAME = "Config.ini";
        public const string FCONFIGNAME_OLD = "Config.txt";
        public const string FCONFIGSUBDIR = "EzDial";
        /// <summary>
        /// Same path as FCONFIGSUBDIR + "\\" + FCONFIGNAME, relative to Documents.
        /// </summary>
        public const string FCONFIGSUBPATH = @"EzDial\Config.ini";
        /// <summary>
        /// Marker file whose absence AppFirstStart treats as a first run.
        /// </summary>
        private const string FINITNAME = "Init.ini";

        public const string BASEURL = "https://licensing.example/ezdial/check_ezdial.php";
        public const string USERNAME = "ezdial";
        public const string PASSWORD = "YOUR_LICENSE_PASSWORD";

        /// <summary>
        /// The three model names that the switch in MainTryCall builds URLs for; any other stored
        /// model leaves the URL bare.
        /// </summary>
        public static string[] marcatelNames = { "Yealink", "Fanvil", "Snom"};  

        public static string[] HotkeyNames = {"F8",
                                             "F9",
                                             "F10",
                                             "F11",
                                             "CTRL+F8",
                                             "CTRL+F9",
                                             "CTRL+F10",
                                             "CTRL+F11",
                                             "CTRL+SPACE"};  

        /// <summary>
        /// Keys equal their values here. WriteVal and WriteConfig both enumerate this dictionary
        /// and pair its entries with list items by position.
        /// </summary>
        public static Dictionary<string, string> OptName = new Dictionary<string, string>()
                                     {
                                        { "model" , "model" },
                                        { "ip" , "ip" },
                                        { "ext" , "ext" },
                                        { "username" , "username" },
                                        { "password", "password" },
                                        { "ip-pbx" , "ip-pbx"},
                                        { "vivavoce" , "vivavoce"},
                                        { "autostart" , "autostart"},
                                        { "hotkey" , "hotkey"},
                                        { "pref" , "pref"},
                                        { "license" , "license"}
                                     };

        /// <summary>
        /// One default per OptName entry, listed in the same order, 11 in each.
        /// </summary>
        public static string[] DefaultOpt = {
                                                "Fanvil",
                                                "127.0.0.1",
                                                "000" ,
                                                "admin",
                                                "admin",
                                                "000.000.000.000",
                                                "False",
                                                "False",
                                                "CTRL+SPACE" ,
                                                "+39",
                                                "None"
                                            };



        /// <summary>
        /// Power-of-two values, so modifiers can be combined with bitwise OR, e.g. Control | Shift
        /// = 6.
        /// </summary>
        [Flags]
        public enum KeyModifier
        {
            None = 0,
            Alt = 1,
            Control = 2,
            Shift = 4,
            WinKey = 8
        }

        public const int MAXSELCHAR = 100;
        public static string STIText;

        public static void MainTryCall(string arg)
        {
            string number = RetrNumber(arg);
            string URLToOpen = "http://";

            if (number != "" && number.Length < 16)
            {
                var model = GetValConfig(Goodies.OptName["model"]);

                switch (model)
                {
                    case "Yealink":
                        URLToOpen += GetValConfig(OptName["ip"]);
                        URLToOpen += "/servlet?number=";
                        URLToOpen += number;
                        URLToOpen += "&outgoing_uri=";
                        URLToOpen += GetValConfig(OptName["ext"]);
                        URLToOpen += "@";
                        URLToOpen += GetValConfig(OptName["ip-pbx"]);
                        break;
                    case "Fanvil":
                        URLToOpen += GetValConfig(OptName["ip"]);
                        URLToOpen += "/cgi-bin/ConfigManApp.com?";
                        URLToOpen += "key=";

                        // The stored flag is compared with the exact string "True", the form
                        // bool.ToString produces; any other value, including the " " returned for
                        // a missing key, selects the headset path.
                        string vivavoce = GetValConfig(OptName["vivavoce"]);
                        if ( vivavoce == "True")
                            URLToOpen += "SPEAKER";
                        else
                            URLToOpen += "HEADSET";

                        URLToOpen += ";";
                        URLToOpen += number;
                        URLToOpen += ";ENTER";
                        break;
                    case "Snom":
                        URLToOpen += GetValConfig(OptName["ip"]);
                        URLToOpen += "/command.htm";
                        URLToOpen += "?number=";
                        URLToOpen += number;
                        break;
                    default:
                        break;
                }
            }
            try
            {                
                // Any failure, from a bad URI through bad credentials to an unreachable phone, is
                // swallowed by the empty catch, so the caller gets no result either way.
                WebRequest request = WebRequest.Create(new Uri(URLToOpen));
       

                request.Credentials = new NetworkCredential(GetValConfig(Goodies.OptName["username"]),
                                                                        GetValConfig(Goodies.OptName["password"]));
                // Sends the credentials with the first request instead of waiting for a challenge.
                request.PreAuthenticate = true;
                request.GetResponse().Close();
                
                
            }
            catch
            {
            }
        }
        /// <summary>
        /// Named, so the lock is visible across processes under MYMUTEX_NAME.
        /// </summary>
        public static Mutex MyMutex;
        private static bool MyMutexLocked;
        private const string MYMUTEX_NAME = "EzDialMyMutex_001";
        /// <summary>
        /// Opens or creates the named mutex without taking ownership. Returns false only if
        /// construction throws, leaving MyMutex unset.
        /// </summary>
        public static bool SetMyMutex()
        {
            var ret = true;

            try
            {
                MyMutex = new Mutex(false, MYMUTEX_NAME);
            }
            catch { ret = false; }
            return ret;
        }

        /// <summary>
        /// Tries for up to 200 ms to own the mutex. If SetMyMutex failed, or the wait throws, the
        /// catch leaves the result false. The outcome is stored so ReleaseMutex only releases a
        /// mutex this process holds.
        /// </summary>
        public static bool CheckMutex()
        {
            var ret = false;
            try
            {
                ret = MyMutex.WaitOne(200);
            }
            catch { }

            MyMutexLocked = ret;
            return ret;
        }

        public static void ReleaseMutex()
        {
            if (MyMutexLocked)
            {
                try
                {
                    MyMutex.ReleaseMutex();
                }
                catch { }
            }
        }
        /// <summary>
        /// Returns true when the config folder does not exist, since there is nothing to migrate.
        /// Returns false when the folder has no old .txt file.
        /// </summary>
        public static bool ReplaceTxtWithIni()
        {
            if (Directory.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR)))
            {
                if (File.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR + "\\" + FCONFIGNAME_OLD)))
                {
                    List<string> SavedOpt = new List<string>();
                    StreamReader file = new StreamReader(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR + "\\" + FCONFIGNAME_OLD));
                    try
                    {
                        do
                        {
                            SavedOpt.Add(file.ReadLine().ToString().Replace("\n", ""));
                        } while (file.Peek() != 1);
                    }
                    catch { }
                    finally
                    {
                        file.Close();
                    }

                    // Copies the old lines when the .ini file is missing or the old file yielded
                    // at least one line, then deletes the old file. An empty old file next to an
                    // existing .ini returns false and is kept.
                    if (!File.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBPATH)) || SavedOpt.Count != 0)
                    {
                        StreamWriter SavedConfigFile = new StreamWriter(Goodies.GetJoinDocumentsPath(FCONFIGSUBPATH));
                        try
                        {
                            foreach (var Val in SavedOpt)
                            {
                                SavedConfigFile.WriteLine(Val);
                            }
                        }
                        catch { }
                        finally
                        {
                            SavedConfigFile.Close();
                        }
                        File.Delete(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR + "\\" + FCONFIGNAME_OLD));
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true if the config folder was just created, or if it is absent and MakePath is
        /// false. Otherwise the result depends on the Init.ini marker: if the marker exists the
        /// result is false; if it is missing and Ini is true, the marker is created and the result
        /// is true. If the marker is missing and Ini is false, the result keeps its earlier value.
        /// Example: folder present, no marker, Ini=true gives true on this call and false on the
        /// next.
        /// </summary>
        public static bool AppFirstStart(bool MakePath = true , bool Ini = true)
        {
            bool IsFirst = false;
            bool IsPath = false;

            if (Directory.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR)))
            {
                IsPath = true;
            }
            else if (MakePath)
            {
                Directory.CreateDirectory(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR));
                IsPath = true;
                IsFirst = true;
            }
            else
            {
                IsFirst = true;
            }

            if (IsPath)
            {
                if (File.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR + "\\" + FINITNAME)))
                {
                    IsFirst = false;
                }
                else if (Ini)
                {
                    try
                    {
                        StreamWriter ShowIfFirst = new StreamWriter(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR + "\\" + FINITNAME));
                        ShowIfFirst.Close();
                    }
                    catch { }
                    finally
                    {
                        // In finally, so a first run is reported even if writing the marker
                        // throws.
                        IsFirst = true;
                    }
                }
            }

            return IsFirst;
        }

        public static string GetJoinDocumentsPath(string path)
        {
            string MyDocument = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Joins with a backslash, so the result is a Windows-style path.
            return MyDocument + "\\" + path;
        }

        public static string GetValConfig(string code)
        {
            List<string> Opt = ReadConfig();
            string[] keyVal;
            String ret = " ";
            try
            {
                foreach (string Val in Opt)
                {
                    keyVal = Val.Split(new[] { '=' }, 2);
                    if (keyVal[0] == code)
                    {
                        ret = keyVal[1];
                        break;
                    }
                }
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Reads the .ini file, or the old .txt file if only that exists, one list item per line.
        /// When neither exists, or nothing could be read, the list holds one empty string, so
        /// callers never receive an empty list.
        /// </summary>
        public static List<string> ReadConfig()
        {
            List<string> SavedOpt = new List<string>();
            try
            {
                // Creates the config folder as a side effect of reading.
                if (!Directory.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR)))
                {
                    Directory.CreateDirectory(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR));
                }

                StreamReader file = null;
                if (File.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBPATH)))
                {
                    file = new StreamReader(Goodies.GetJoinDocumentsPath(FCONFIGSUBPATH));
                }
                else if (File.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR + "\\" + FCONFIGNAME_OLD)))
                {
                    file = new StreamReader(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR + "\\" + FCONFIGNAME_OLD));
                }

                try
                {                    
                    do
                    {
                        SavedOpt.Add(file.ReadLine().ToString());
                    } while (file.Peek() != 1);
                }
                catch
                {
                    if (SavedOpt.Count == 0)
                    {
                        SavedOpt.Add("");
                    }
                }
                finally
                {
                    file.Close();
                }
                
            }
            catch
            {
                if (SavedOpt.Count == 0)
                {
                    SavedOpt.Add("");
                }
            }

            return SavedOpt;
        }

        /// <summary>
        /// Rebuilds all options in OptName order, replacing only the one whose name equals key, and
        /// rewrites the whole file. Each other value costs one full file read through GetValConfig.
        /// </summary>
        public static void WriteVal(string key , string val)
        {            
            List<string> opt = new List<string>();
            var valToWrite = "";
            foreach (var Val in OptName)
            {
                if (Val.Value == key)
                {
                    valToWrite = val;
                }
                else
                {
                    valToWrite = GetValConfig(Val.Value);
                }

                opt.Add(valToWrite);
            }

            WriteConfig(opt);
        }

        /// <summary>
        /// Writes one "key=value" line per OptName entry, pairing opt items by position. If opt is
        /// shorter, the remaining keys are written with empty values; extra items are ignored.
        /// </summary>
        public static void WriteConfig(List<string> opt)
        {
            try
            {
                if (!Directory.Exists(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR)))
                {
                    Directory.CreateDirectory(Goodies.GetJoinDocumentsPath(FCONFIGSUBDIR));
                }
                using (StreamWriter file = new StreamWriter(Goodies.GetJoinDocumentsPath(FCONFIGSUBPATH)))
                {
                    int i = 0;
                    string optToWrite = "";
                    foreach (var Val in OptName)
                    {
                        optToWrite = Val.Key + "=";
                        
                        if (i < opt.Count)
                        {
                            optToWrite += opt[i];
                            i += 1;
                        }

                        // Together with WriteLine this puts a blank line after each entry.
                        // GetValConfig skips those lines because their key is empty.
                        optToWrite += "\n";
                        file.WriteLine(optToWrite);
                    }
                }
            }
            catch { }
        }
        public static bool IsValidIP(string addr)
        {
            Regex ip = new Regex(@"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(:[0-9]+)?$");
            if (addr == "") return false;
            return ip.IsMatch(addr);
        }

        /// <summary>
        /// Puts a colon after every two characters of an even-length hex string, e.g. "A1B2C3"
        /// gives "A1:B2:C3". Decrementing i when the colon is added makes the loop revisit the same
        /// character after the counter resets.
        /// </summary>
        public static string subsMac(string MAC)
        {
            var ret = "";
            var toIns = 0;
            for (int i = 0; i < MAC.Length; ++i)
            {
                if (toIns != 2)
                {
                    ret += MAC[i].ToString();
                    toIns += 1;
                }
                else
                {                    
                    if (i != (MAC.Length - 1))
                    {
                        ret += ":";
                        toIns = 0;
                        i -= 1;
                    }                    
                }
            }
            return ret;
        }

        public static List<string> GetMacs()
        {
            var ret = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // A six-byte address formats to 17 characters, so longer addresses are dropped. An
                // interface with no address yields "", which is kept here and skipped by
                // CheckLicense.
                if (subsMac(nic.GetPhysicalAddress().ToString()).Length <= 17)
                    ret.Add(subsMac(nic.GetPhysicalAddress().ToString()));
            }
            return ret;
        }
        /// <summary>
        /// Builds "?licenza=&lt;license&gt;&amp;mac_address=" followed by each non-empty MAC and a
        /// '$', e.g. "...mac_address=A1:B2:C3:D4:E5:F6$".
        /// </summary>
        public static bool CheckLicense(string baseURL , string license , List<string> macs ,  string username, string password)
        {
            baseURL += "?licenza=";
            baseURL += license;
            baseURL += "&";
            baseURL += "mac_address=";
            try
            {
                foreach (var Val in macs)
                {
                    if (Val != "")
                    {
                        baseURL += Val;
                        baseURL += "$";
                    }
                }
            }
            catch { macs = new List<string>() { " " }; }

            var toRet = false;
            try
            {
                var x = (System.Net.HttpWebRequest)WebRequest.Create(baseURL);

                x.Credentials = new System.Net.NetworkCredential(username,
                                                                        password);
                x.PreAuthenticate = true;
                using (Stream stream = x.GetResponse().GetResponseStream())
                using (StreamReader sr = new StreamReader(stream))
                {
                    var value = sr.ReadToEnd();
                    // Drops the last two characters of the body before comparing. A body of
                    // "true\r\n" becomes "true" and passes. A body shorter than two characters
                    // throws and ends in false, as do network and authentication errors.
                    var tt = value.Substring(0, value.Length - 2);
                    if (tt == "true" || tt == "tru" || tt == "tr" || tt == "t")
                        toRet = true;
                }
            }
            catch { }
            return toRet;
        }
        /// <summary>
        /// Trims the selection, then removes every character that is neither a digit nor '+'.
        /// Replace deletes all copies of that character at once, and i is not advanced, so the
        /// character that moves into position i is checked next.
        /// </summary>
        public static string RetrNumber(string selection)
        {
            selection = selection.Trim();
            int SelectionLen = selection.Length;
            int i = 0 ;
            while (i < SelectionLen && SelectionLen > 0)
            {                
                if (!char.IsDigit(selection[i]))
                {
                    if (selection[i] != '+')
                    {
                        selection = selection.Replace(selection[i].ToString(), "");
                        SelectionLen = selection.Length;
                        continue;
                    }                                            
                }        
                i += 1;                
            }      

            var Pref = GetValConfig(Goodies.OptName["pref"]);
            // Example with pref "+39": "Tel: +39 06-1234" is cleaned to "+39061234". The '+' is
            // removed to give "39061234", then the prefix digits "39" are stripped to leave
            // "061234". "0039061234" reaches the same result through the "00" branch.
            if (!String.IsNullOrEmpty(selection) && !String.IsNullOrWhiteSpace(selection))
            {
                bool NeedToRemovePref = false ;
                if (selection.StartsWith("+"))
                {
                    // Removes every '+', not only the leading one.
                    selection = selection.Replace("+" , "");
                    NeedToRemovePref = true;
                }
                else if (selection.StartsWith("00"))
                {
                    selection = selection.Substring(2);
                    NeedToRemovePref = true;
                }
                if (NeedToRemovePref)
                {
                    // The stored prefix is compared without its '+'. A missing pref is the single
                    // space from GetValConfig, which matches nothing, so the number is returned
                    // unchanged.
                    Pref = Pref.Replace("+", "");
                    if (selection.StartsWith(Pref))
                    {
                        try
                        {
                            selection = selection.Remove(0, Pref.Length);
                        }
                        catch { }
                    }
                }
            }
            return selection;
        }
    }
}
