using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace NTAgent.Shared
{
    internal sealed class BrowserIntegrationConfiguration
    {
        public BrowserIntegrationConfiguration()
        {
            Browsers = new List<BrowserIntegrationBrowserConfiguration>();
        }

        public bool Enabled { get; set; }
        public List<BrowserIntegrationBrowserConfiguration> Browsers { get; set; }
    }

    internal sealed class BrowserIntegrationBrowserConfiguration
    {
        public BrowserIntegrationBrowserConfiguration()
        {
            AllowedIds = new List<string>();
        }

        public string BrowserKey { get; set; }
        public bool Enabled { get; set; }
        public string ActiveId { get; set; }
        public List<string> AllowedIds { get; set; }
    }

    internal sealed class BrowserIntegrationPolicyManager
    {
        private const string StateKeyPath = @"SOFTWARE\NTAgent\BrowserIntegration";
        private const string RuntimeConfigFileName = "native-host-runtime.json";
        private const string NativeHostExeName = "NTAgentNativeHost.exe";

        private readonly string _installDirectory;
        private readonly Action<string> _log;
        private readonly JavaScriptSerializer _serializer;

        public BrowserIntegrationPolicyManager(string installDirectory, Action<string> log)
        {
            _installDirectory = Path.GetFullPath(String.IsNullOrWhiteSpace(installDirectory)
                ? AppDomain.CurrentDomain.BaseDirectory
                : installDirectory);
            _log = log ?? delegate(string message) { };
            _serializer = new JavaScriptSerializer();
        }

        public bool Apply(BrowserIntegrationConfiguration configuration)
        {
            try
            {
                configuration = Normalize(configuration);
                BrowserIntegrationBrowserConfiguration chrome = FindBrowser(configuration, "chrome");
                BrowserIntegrationBrowserConfiguration edge = FindBrowser(configuration, "msedge");

                ApplyBrowser(ChromeDefinition(), configuration.Enabled ? chrome : null);
                ApplyBrowser(EdgeDefinition(), configuration.Enabled ? edge : null);

                if (configuration.Enabled && ((chrome != null && chrome.Enabled) || (edge != null && edge.Enabled)))
                {
                    WriteRuntimeConfig(chrome, edge);
                }
                else
                {
                    DeleteFileIfPresent(Path.Combine(_installDirectory, RuntimeConfigFileName));
                }

                _log("Browser integration policy synchronized.");
                return true;
            }
            catch (Exception ex)
            {
                _log("Browser integration policy failed: " + ex.Message);
                return false;
            }
        }

        public bool RemoveAll()
        {
            try
            {
                ApplyBrowser(ChromeDefinition(), null);
                ApplyBrowser(EdgeDefinition(), null);
                DeleteFileIfPresent(Path.Combine(_installDirectory, RuntimeConfigFileName));
                TryDeleteStateKey();
                _log("Browser integration policy removed.");
                return true;
            }
            catch (Exception ex)
            {
                _log("Browser integration cleanup failed: " + ex.Message);
                return false;
            }
        }

        private void ApplyBrowser(BrowserDefinition definition, BrowserIntegrationBrowserConfiguration configuration)
        {
            List<string> previousIds = ReadTrackedIds(definition.StateValueName);
            TrackedListValue previousForceValue = ReadTrackedListValue(definition.ForceListStatePrefix);
            TrackedListValue previousNativeValue = ReadTrackedListValue(definition.NativeAllowListStatePrefix);
            RemoveTrackedListValue(definition.ForceListPath, previousForceValue);
            RemoveTrackedListValue(definition.NativeAllowListPath, previousNativeValue);
            if (previousForceValue == null && previousIds.Count > 0)
                RemoveListValues(definition.ForceListPath, previousIds);
            if (previousNativeValue == null && previousIds.Count > 0)
                RemoveListValues(definition.NativeAllowListPath, new[] { definition.NativeHostName });
            WriteTrackedListValue(definition.ForceListStatePrefix, null);
            WriteTrackedListValue(definition.NativeAllowListStatePrefix, null);

            DeleteNativeHostRegistration(definition);
            DeleteFileIfPresent(Path.Combine(_installDirectory, definition.ManifestFileName));

            if (configuration == null || !configuration.Enabled || configuration.ActiveId == "")
            {
                WriteTrackedIds(definition.StateValueName, new string[0]);
                return;
            }

            string hostPath = Path.Combine(_installDirectory, NativeHostExeName);
            if (!File.Exists(hostPath))
                throw new FileNotFoundException("Native Host executable is missing.", hostPath);

            string manifestPath = Path.Combine(_installDirectory, definition.ManifestFileName);
            WriteNativeHostManifest(definition, configuration.AllowedIds, hostPath, manifestPath);
            RegisterNativeHost(definition, manifestPath);

            TrackedListValue forceValue = AddListValue(
                definition.ForceListPath,
                configuration.ActiveId + ";" + definition.StoreUpdateUrl);
            WriteTrackedListValue(definition.ForceListStatePrefix, forceValue);

            TrackedListValue nativeValue = AddListValue(definition.NativeAllowListPath, definition.NativeHostName);
            WriteTrackedListValue(definition.NativeAllowListStatePrefix, nativeValue);
            WriteTrackedIds(definition.StateValueName, new string[0]);
        }

        private void WriteNativeHostManifest(
            BrowserDefinition definition,
            List<string> allowedIds,
            string hostPath,
            string manifestPath)
        {
            var payload = new Dictionary<string, object>
            {
                { "name", definition.NativeHostName },
                { "description", "NTAgent browser link helper" },
                { "path", hostPath },
                { "type", "stdio" },
                { "allowed_origins", allowedIds.Select(id => "chrome-extension://" + id + "/").ToArray() }
            };
            WriteUtf8NoBom(manifestPath, _serializer.Serialize(payload));
        }

        private void WriteRuntimeConfig(
            BrowserIntegrationBrowserConfiguration chrome,
            BrowserIntegrationBrowserConfiguration edge)
        {
            var browsers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (BrowserIntegrationBrowserConfiguration browser in new[] { chrome, edge })
            {
                if (browser == null || !browser.Enabled)
                    continue;
                browsers[browser.BrowserKey] = new Dictionary<string, object>
                {
                    { "active_id", browser.ActiveId },
                    { "allowed_ids", browser.AllowedIds.ToArray() }
                };
            }

            var payload = new Dictionary<string, object>
            {
                { "protocol", 1 },
                { "browsers", browsers }
            };
            WriteUtf8NoBom(Path.Combine(_installDirectory, RuntimeConfigFileName), _serializer.Serialize(payload));
        }

        private static BrowserIntegrationConfiguration Normalize(BrowserIntegrationConfiguration value)
        {
            var result = new BrowserIntegrationConfiguration { Enabled = value != null && value.Enabled };
            foreach (BrowserIntegrationBrowserConfiguration item in
                value == null ? new List<BrowserIntegrationBrowserConfiguration>() : value.Browsers)
            {
                if (item == null) continue;
                string browserKey = NormalizeBrowserKey(item.BrowserKey);
                if (browserKey == "") continue;
                string activeId = NormalizeExtensionId(item.ActiveId);
                List<string> allowedIds = NormalizeIds(item.AllowedIds);
                if (activeId != "" && !allowedIds.Contains(activeId))
                    allowedIds.Insert(0, activeId);
                result.Browsers.RemoveAll(entry => entry.BrowserKey == browserKey);
                result.Browsers.Add(new BrowserIntegrationBrowserConfiguration
                {
                    BrowserKey = browserKey,
                    Enabled = item.Enabled && activeId != "",
                    ActiveId = activeId,
                    AllowedIds = allowedIds
                });
            }
            return result;
        }

        private static BrowserIntegrationBrowserConfiguration FindBrowser(
            BrowserIntegrationConfiguration value,
            string browserKey)
        {
            return value.Browsers.FirstOrDefault(item => item.BrowserKey == browserKey);
        }

        private static string NormalizeBrowserKey(string value)
        {
            string key = (value ?? "").Trim().ToLowerInvariant();
            if (key == "edge") key = "msedge";
            return key == "chrome" || key == "msedge" ? key : "";
        }

        private static List<string> NormalizeIds(IEnumerable<string> values)
        {
            var ids = new List<string>();
            foreach (string value in values ?? new string[0])
            {
                string id = NormalizeExtensionId(value);
                if (id != "" && !ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }

        private static string NormalizeExtensionId(string value)
        {
            string id = (value ?? "").Trim().ToLowerInvariant();
            if (id.Length != 32) return "";
            if (!id.All(ch => ch >= 'a' && ch <= 'p')) return "";
            return id;
        }

        private List<string> ReadTrackedIds(string valueName)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(StateKeyPath))
                    return NormalizeIds(key == null ? null : key.GetValue(valueName) as string[]);
            }
            catch { return new List<string>(); }
        }

        private void WriteTrackedIds(string valueName, IEnumerable<string> values)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.CreateSubKey(StateKeyPath))
            {
                key.SetValue(valueName, NormalizeIds(values).ToArray(), RegistryValueKind.MultiString);
                key.SetValue("InstallDirectory", _installDirectory, RegistryValueKind.String);
            }
        }

        private TrackedListValue ReadTrackedListValue(string prefix)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(StateKeyPath))
                {
                    if (key == null) return null;
                    string valueName = Convert.ToString(key.GetValue(prefix + "ValueName"));
                    string data = Convert.ToString(key.GetValue(prefix + "ValueData"));
                    return String.IsNullOrWhiteSpace(valueName) || String.IsNullOrWhiteSpace(data)
                        ? null
                        : new TrackedListValue { Name = valueName, Data = data };
                }
            }
            catch { return null; }
        }

        private void WriteTrackedListValue(string prefix, TrackedListValue value)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.CreateSubKey(StateKeyPath))
            {
                key.SetValue(prefix + "ValueName", value == null ? "" : value.Name, RegistryValueKind.String);
                key.SetValue(prefix + "ValueData", value == null ? "" : value.Data, RegistryValueKind.String);
                key.SetValue("InstallDirectory", _installDirectory, RegistryValueKind.String);
            }
        }

        private static void RemoveTrackedListValue(string keyPath, TrackedListValue tracked)
        {
            if (tracked == null) return;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(keyPath, true))
            {
                if (key == null) return;
                if (String.Equals(Convert.ToString(key.GetValue(tracked.Name)), tracked.Data, StringComparison.OrdinalIgnoreCase))
                    key.DeleteValue(tracked.Name, false);
            }
        }

        private static void RemoveListValues(string keyPath, IEnumerable<string> ownedValues)
        {
            var owned = new HashSet<string>(ownedValues ?? new string[0], StringComparer.OrdinalIgnoreCase);
            if (owned.Count == 0) return;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(keyPath, true))
            {
                if (key == null) return;
                foreach (string valueName in key.GetValueNames())
                {
                    string value = Convert.ToString(key.GetValue(valueName));
                    string id = value.Split(';')[0].Trim();
                    if (owned.Contains(value) || owned.Contains(id))
                        key.DeleteValue(valueName, false);
                }
            }
        }

        private static TrackedListValue AddListValue(string keyPath, string value)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.CreateSubKey(keyPath))
            {
                foreach (string valueName in key.GetValueNames())
                {
                    if (String.Equals(Convert.ToString(key.GetValue(valueName)), value, StringComparison.OrdinalIgnoreCase))
                        return null;
                }

                int next = 1;
                var existing = new HashSet<string>(key.GetValueNames(), StringComparer.OrdinalIgnoreCase);
                while (existing.Contains(next.ToString())) next++;
                string name = next.ToString();
                key.SetValue(name, value, RegistryValueKind.String);
                return new TrackedListValue { Name = name, Data = value };
            }
        }

        private static void RegisterNativeHost(BrowserDefinition definition, string manifestPath)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = hklm.CreateSubKey(definition.NativeHostRegistryPath))
                key.SetValue("", manifestPath, RegistryValueKind.String);
        }

        private static void DeleteNativeHostRegistration(BrowserDefinition definition)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        hklm.DeleteSubKeyTree(definition.NativeHostRegistryPath, false);
                }
                catch { }
            }
        }

        private static void WriteUtf8NoBom(string path, string content)
        {
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, content, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null, true);
            else File.Move(temp, path);
        }

        private static void DeleteFileIfPresent(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        private static void TryDeleteStateKey()
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    hklm.DeleteSubKeyTree(StateKeyPath, false);
            }
            catch { }
        }

        private static BrowserDefinition ChromeDefinition()
        {
            return new BrowserDefinition
            {
                StateValueName = "ChromeManagedIds",
                ForceListStatePrefix = "ChromeForceList",
                NativeAllowListStatePrefix = "ChromeNativeAllowList",
                ForceListPath = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist",
                NativeAllowListPath = @"SOFTWARE\Policies\Google\Chrome\NativeMessagingAllowlist",
                NativeHostRegistryPath = @"SOFTWARE\Google\Chrome\NativeMessagingHosts\com.zaldavan.ntagent.chrome",
                NativeHostName = "com.zaldavan.ntagent.chrome",
                ManifestFileName = "com.zaldavan.ntagent.chrome.json",
                StoreUpdateUrl = "https://clients2.google.com/service/update2/crx"
            };
        }

        private static BrowserDefinition EdgeDefinition()
        {
            return new BrowserDefinition
            {
                StateValueName = "EdgeManagedIds",
                ForceListStatePrefix = "EdgeForceList",
                NativeAllowListStatePrefix = "EdgeNativeAllowList",
                ForceListPath = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist",
                NativeAllowListPath = @"SOFTWARE\Policies\Microsoft\Edge\NativeMessagingAllowlist",
                NativeHostRegistryPath = @"SOFTWARE\Microsoft\Edge\NativeMessagingHosts\com.zaldavan.ntagent.edge",
                NativeHostName = "com.zaldavan.ntagent.edge",
                ManifestFileName = "com.zaldavan.ntagent.edge.json",
                StoreUpdateUrl = "https://edge.microsoft.com/extensionwebstorebase/v1/crx"
            };
        }

        private sealed class BrowserDefinition
        {
            public string StateValueName { get; set; }
            public string ForceListStatePrefix { get; set; }
            public string NativeAllowListStatePrefix { get; set; }
            public string ForceListPath { get; set; }
            public string NativeAllowListPath { get; set; }
            public string NativeHostRegistryPath { get; set; }
            public string NativeHostName { get; set; }
            public string ManifestFileName { get; set; }
            public string StoreUpdateUrl { get; set; }
        }

        private sealed class TrackedListValue
        {
            public string Name { get; set; }
            public string Data { get; set; }
        }
    }
}
