/*
 * Collects the settings a search needs and picks the first reachable MetaServices server.
 * SearchNode and SearchCulture come from the add-in's registry key, with the user hive checked
 * before the machine hive and fixed defaults after that. The constructor then builds an ordered
 * list of configured, well-known and client-configured hosts, drops empty entries and probes each
 * host's HealthCheck URL; the first that answers with a one-byte body becomes MetaServer. If no
 * host answers that way, MetaServer stays null, which ResultSearcher treats as no server
 * available.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Threading;
using Gurock.SmartInspect;
using Microsoft.Win32;

namespace SwyxMetaServices.AddIn
{
    public class SearchParameters
    {
        private const string Bestandteil = "MetaServices::SearchParameters";

        public string MetaServer;
        public string SearchNode;
        public string SearchCulture;

        public SearchParameters()
        {
            this.MetaServer = null;
            this.SearchNode = (string)GetRegistryValue("SearchNode", "valdanoclient");
            // Without a registry value the culture follows the UI culture of the thread that
            // builds this object, for example de-DE.
            this.SearchCulture = (string)GetRegistryValue("SearchCulture", Thread.CurrentThread.CurrentUICulture.Name);

            // Order matters: the loop stops at the first healthy server, so a configured
            // MetaServer that answers wins, and localhost is tried last.
            List<string> Servers = new List<string>();
            Servers.Add((string)GetRegistryValue("MetaServer", string.Empty));
            Servers.Add("metasrv"); // For IP Phone use
            Servers.Add("localhost:9980"); // For SwyxIt! de-/activated mode

            // Reads the auto-detection flag from the first of the two client option keys that
            // holds it, else 0. When it is 0, the manually entered PbxServer of both keys is
            // added; otherwise a fixed auto-detection host name is used.
            int UsePbxServerFromAutoDetection = (int)(Registry.GetValue(@"HKEY_CURRENT_USER\Software\T-Com\NetPhone Client\CurrentVersion\Options", "UsePbxServerFromAutoDetection", null) ??
               Registry.GetValue(@"HKEY_CURRENT_USER\Software\Swyx\SwyxIt!\CurrentVersion\Options", "UsePbxServerFromAutoDetection", null) ?? 0);
            if (UsePbxServerFromAutoDetection == 0)
            {
                Servers.Add((string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\T-Com\NetPhone Client\CurrentVersion\Options", "PbxServer", string.Empty));
                Servers.Add((string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Swyx\SwyxIt!\CurrentVersion\Options", "PbxServer", string.Empty));
            }
            else
            {
                Servers.Add("ippbxsrv"); // For SwyxIt! and NetPhone auto detection of metaservices
            }
            Servers.Add("localhost");

            // Drops empty and null entries, such as the empty MetaServer default or a PbxServer
            // read from a key that does not exist.
            Servers.RemoveAll(String.IsNullOrEmpty);
            SiAuto.Main.LogCollection(Level.Message, Bestandteil + ":Checking servers from list", Servers);
            foreach (string Server in Servers)
            {
                try
                {
                    SiAuto.Main.LogString(Level.Message, Bestandteil + ":Checking server", Server);
                    WebRequest WebServiceRequest = WebRequest.Create("http://" + Server + "/MetaServices/HealthCheck");
                    WebServiceRequest.Method = "GET";
                    // The timeout is in milliseconds, so each probe gets about 3 seconds before it
                    // throws and the next host is tried.
                    WebServiceRequest.Timeout = 3000;
                    SiAuto.Main.LogObject(Level.Message, "MetaServices::ResultSearcher:GetSearchResults:Get search result", WebServiceRequest);

                    WebResponse WebServiceResponse = WebServiceRequest.GetResponse();
                    SiAuto.Main.LogObject(Level.Message, "MetaServices::ResultSearcher:GetSearchResults:Get search response", WebServiceResponse);
                    // The body is read only for logging; the health decision below uses the
                    // Content-Length header.
                    using (var sr = new StreamReader(WebServiceResponse.GetResponseStream()))
                    {
                        string BodyContent = sr.ReadToEnd();
                        SiAuto.Main.LogString(Level.Message, "MetaServices::ResultSearcher:GetSearchResults:Response body", BodyContent);
                    }
                    
                    // Exactly one byte of content marks a healthy server; any other length,
                    // including -1 when no length is sent, moves on to the next host.
                    if (WebServiceResponse.ContentLength == 1)
                    {
                        SiAuto.Main.LogString(Level.Message, "MetaServices::ResultSearcher:GetSearchResults:Server check successful", Server);
                        this.MetaServer = Server;
                        break;
                    }
                    WebServiceResponse.Close();
                } catch (Exception e)
                {
                    // A failing host, for example one that does not resolve or times out, is
                    // logged and the loop goes on.
                    SiAuto.Main.LogException(Bestandteil + ":Error checking server:" + Server, e);
                }
            }

            SiAuto.Main.LogObject(Level.Message, Bestandteil + ":Search parameters", this);
        }

        // Get a single key value from the registry
        private object GetRegistryValue(string Value, object DefaultValue)
        {
            // Looks Value up under the add-in's key in HKCU first, then HKLM, and returns
            // DefaultValue when neither key exists or holds it, so a per-user setting overrides a
            // machine-wide one.
            SiAuto.Main.LogString(Level.Debug, Bestandteil + ":GetRegistryValue:Getting registry value", Value);

            RegistryKey UserValue = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\valdaNo\Metaservices AddIn for SwyxIt!");
            RegistryKey MachineValue = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Metaservices AddIn for SwyxIt!");

            // The ?. operator yields null when the key is missing, so a missing key is treated
            // like a missing value.
            if ((UserValue?.GetValue(Value, null)) != null)
            {
                var data = UserValue.GetValue(Value, null);
                SiAuto.Main.LogString(Level.Debug, Bestandteil + ":GetRegistryValue:Registry value found in HKCU", data.ToString());
                return data;
            }

            if ((MachineValue?.GetValue(Value, null)) != null)
            {
                var data = MachineValue.GetValue(Value, null);
                SiAuto.Main.LogString(Level.Debug, Bestandteil + ":GetRegistryValue:Registry value found in HKLM", data.ToString());
                return data;
            }

            SiAuto.Main.LogString(Level.Debug, Bestandteil + ":GetRegistryValue:Registry value not found, return default value", DefaultValue.ToString());
            return DefaultValue;
        }
    }
}
