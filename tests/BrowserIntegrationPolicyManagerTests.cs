using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace NTAgent.Shared.Tests
{
    // One class: the tests share HKLM, and xunit runs the tests of a class one after another.
    public sealed class BrowserIntegrationPolicyManagerTests : IDisposable
    {
        private const string ChromeId = "abcdefghijklmnopabcdefghijklmnop";
        private const string NewChromeId = "ponmlkjihgfedcbaponmlkjihgfedcba";
        private const string EdgeId = "ghijklmnopabcdefghijklmnopabcdef";
        private const string ForeignId = "pppppppppppppppppppppppppppppppp";
        private const string Chrome = @"Google\Chrome";
        private const string Edge = @"Microsoft\Edge";
        private const string ChromeHost = "com.zaldavan.ntagent.chrome";
        private const string EdgeHost = "com.zaldavan.ntagent.edge";
        private const string ChromeUpdateUrl = "https://clients2.google.com/service/update2/crx";
        private const string EdgeUpdateUrl = "https://edge.microsoft.com/extensionwebstorebase/v1/crx";
        private const string StateKeyPath = @"SOFTWARE\NTAgent\BrowserIntegration";

        private readonly string _installDirectory;
        private readonly List<string> _log = new List<string>();
        private readonly BrowserIntegrationPolicyManager _manager;

        public BrowserIntegrationPolicyManagerTests()
        {
            _installDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(_installDirectory);
            File.Copy(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NTAgentNativeHost.exe"),
                Path.Combine(_installDirectory, "NTAgentNativeHost.exe"));
            _manager = new BrowserIntegrationPolicyManager(_installDirectory, _log.Add);
            Assert.True(_manager.RemoveAll());
        }

        public void Dispose()
        {
            _manager.RemoveAll();
            Directory.Delete(_installDirectory, true);
        }

        [Fact]
        public void ApplyWritesManifestsHostRegistrationPoliciesAndRuntimeConfig()
        {
            Assert.True(Apply(true, Browser("chrome", ChromeId, NewChromeId), Browser("msedge", EdgeId)));

            AssertApplied(Chrome, ChromeHost, ChromeId + ";" + ChromeUpdateUrl, ChromeId, NewChromeId);
            AssertApplied(Edge, EdgeHost, EdgeId + ";" + EdgeUpdateUrl, EdgeId);
            var browsers = (IDictionary)ReadJson("native-host-runtime.json")["browsers"];
            var chrome = (IDictionary)browsers["chrome"];
            Assert.Equal(ChromeId, chrome["active_id"]);
            Assert.Equal(new[] { ChromeId, NewChromeId }, Strings(chrome["allowed_ids"]));
            Assert.Equal(EdgeId, ((IDictionary)browsers["msedge"])["active_id"]);
        }

        [Fact]
        public void RemoveAllTakesBackEverythingApplyAdded()
        {
            Assert.True(Apply(true, Browser("chrome", ChromeId), Browser("msedge", EdgeId)));

            Assert.True(_manager.RemoveAll());

            AssertNotApplied(Chrome, ChromeHost, ChromeId);
            AssertNotApplied(Edge, EdgeHost, EdgeId);
            Assert.False(File.Exists(Path.Combine(_installDirectory, "native-host-runtime.json")));
            Assert.Null(OpenKey(StateKeyPath));
        }

        [Fact]
        public void ApplyNormalizesBrowserKeysAndIds()
        {
            Assert.True(Apply(
                true,
                Browser("chrome", "abc"),
                Browser(" Edge ", " " + EdgeId.ToUpperInvariant() + " ", "abc", "qqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqq", NewChromeId)));

            var browsers = (IDictionary)ReadJson("native-host-runtime.json")["browsers"];
            Assert.Equal(new[] { "msedge" }, browsers.Keys.Cast<string>().ToArray());
            Assert.Equal(new[] { EdgeId, NewChromeId }, Strings(((IDictionary)browsers["msedge"])["allowed_ids"]));
        }

        [Fact]
        public void LaterApplyTakesBackOnlyItsOwnEntries()
        {
            string foreign = ForeignId + ";" + ChromeUpdateUrl;
            using (RegistryKey key = Hklm().CreateSubKey(Policy(Chrome, "ExtensionInstallForcelist")))
                key.SetValue("foreign", foreign);

            Assert.True(Apply(true, Browser("chrome", ChromeId), Browser("msedge", EdgeId)));
            Assert.True(Apply(true, Browser("chrome", NewChromeId), Browser("msedge", EdgeId)));
            Assert.Equal(
                new[] { NewChromeId + ";" + ChromeUpdateUrl, foreign },
                ListValues(Chrome, "ExtensionInstallForcelist"));

            BrowserIntegrationBrowserConfiguration disabledChrome = Browser("chrome", NewChromeId);
            disabledChrome.Enabled = false;
            Assert.True(Apply(true, disabledChrome, Browser("msedge", EdgeId)));
            AssertNotApplied(Chrome, ChromeHost, NewChromeId);
            AssertApplied(Edge, EdgeHost, EdgeId + ";" + EdgeUpdateUrl, EdgeId);
            Assert.False(((IDictionary)ReadJson("native-host-runtime.json")["browsers"]).Contains("chrome"));

            Assert.True(Apply(false, Browser("chrome", ChromeId), Browser("msedge", EdgeId)));
            AssertNotApplied(Edge, EdgeHost, EdgeId);
            Assert.False(File.Exists(Path.Combine(_installDirectory, "native-host-runtime.json")));

            // Ids recorded by an older version under ChromeManagedIds, with no tracked list value.
            using (RegistryKey key = Hklm().CreateSubKey(StateKeyPath))
                key.SetValue("ChromeManagedIds", new[] { ChromeId }, RegistryValueKind.MultiString);
            using (RegistryKey key = Hklm().CreateSubKey(Policy(Chrome, "ExtensionInstallForcelist")))
                key.SetValue("legacy", ChromeId + ";" + ChromeUpdateUrl);
            Assert.True(Apply(false));
            Assert.Equal(new[] { foreign }, ListValues(Chrome, "ExtensionInstallForcelist"));

            using (RegistryKey key = Hklm().OpenSubKey(Policy(Chrome, "ExtensionInstallForcelist"), true))
                key.DeleteValue("foreign");
        }

        [Fact]
        public void ApplyFailsWithoutNativeHostExecutable()
        {
            File.Delete(Path.Combine(_installDirectory, "NTAgentNativeHost.exe"));

            Assert.False(Apply(true, Browser("chrome", ChromeId)));

            Assert.Contains("Browser integration policy failed: Native Host executable is missing.", _log);
        }

        private bool Apply(bool enabled, params BrowserIntegrationBrowserConfiguration[] browsers)
        {
            return _manager.Apply(new BrowserIntegrationConfiguration { Enabled = enabled, Browsers = browsers.ToList() });
        }

        private static BrowserIntegrationBrowserConfiguration Browser(string key, string activeId, params string[] allowedIds)
        {
            return new BrowserIntegrationBrowserConfiguration
            {
                BrowserKey = key,
                Enabled = true,
                ActiveId = activeId,
                AllowedIds = allowedIds.ToList()
            };
        }

        private void AssertApplied(string vendor, string hostName, string forceListValue, params string[] allowedIds)
        {
            string manifestPath = Path.Combine(_installDirectory, hostName + ".json");
            IDictionary manifest = ReadJson(hostName + ".json");
            Assert.Equal(hostName, manifest["name"]);
            Assert.Equal(Path.Combine(_installDirectory, "NTAgentNativeHost.exe"), manifest["path"]);
            Assert.Equal(allowedIds.Select(id => "chrome-extension://" + id + "/"), Strings(manifest["allowed_origins"]));
            using (RegistryKey key = OpenKey(@"SOFTWARE\" + vendor + @"\NativeMessagingHosts\" + hostName))
                Assert.Equal(manifestPath, key.GetValue(""));
            Assert.Contains(forceListValue, ListValues(vendor, "ExtensionInstallForcelist"));
            Assert.Contains(hostName, ListValues(vendor, "NativeMessagingAllowlist"));
        }

        private void AssertNotApplied(string vendor, string hostName, string id)
        {
            Assert.False(File.Exists(Path.Combine(_installDirectory, hostName + ".json")));
            Assert.Null(OpenKey(@"SOFTWARE\" + vendor + @"\NativeMessagingHosts\" + hostName));
            Assert.DoesNotContain(ListValues(vendor, "ExtensionInstallForcelist"), value => value.StartsWith(id));
            Assert.DoesNotContain(hostName, ListValues(vendor, "NativeMessagingAllowlist"));
        }

        private IDictionary ReadJson(string fileName)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(_installDirectory, fileName)));
        }

        private static string[] Strings(object array)
        {
            return ((IEnumerable)array).Cast<object>().Select(Convert.ToString).ToArray();
        }

        private static string Policy(string vendor, string list)
        {
            return @"SOFTWARE\Policies\" + vendor + @"\" + list;
        }

        private static string[] ListValues(string vendor, string list)
        {
            using (RegistryKey key = OpenKey(Policy(vendor, list)))
                return key == null ? new string[0] : key.GetValueNames()
                    .Select(name => Convert.ToString(key.GetValue(name)))
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray();
        }

        private static RegistryKey OpenKey(string path)
        {
            using (RegistryKey hklm = Hklm())
                return hklm.OpenSubKey(path);
        }

        private static RegistryKey Hklm()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }
    }
}
