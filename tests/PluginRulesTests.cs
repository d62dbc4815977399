/*
 * Checks two host-side rules: how parameters are serialized, and how a launchable product is
 * chosen from the current user's registry by a remembered index. When parameters are serialized,
 * each string's text is written only the first time it is seen, and after that just a flag and its
 * hash. The strings already seen are kept in the static sStringHashes, so the first test clears it
 * when it starts and when it ends. The second test creates uniquely named registry keys and
 * removes them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Fuzor_Navisworks;
using Microsoft.Win32;
using Xunit;

namespace Fuzor.Tests
{
    using Parameter = Fuzor_Navisworks.BIMParameter;

    /// <summary>
    /// The shared "Link" collection stops xUnit from running these tests alongside the other tests
    /// that touch process-wide state.
    /// </summary>
    [Collection("Link")]
    public class PluginRulesTests
    {
        [Fact]
        public void ParameterStringsAreWrittenOnceThenOnlyTheirHash()
        {
            // Without this clear, a "Phase" seen by an earlier test would read back with a true
            // flag and no text.
            Parameter.sStringHashes.Clear();
            Parameter first = new Parameter("Phase", "Phase 1", "Site Data", 2);
            Parameter second = new Parameter("Phase", "Phase 2", "Site Data", uint.MaxValue);
            second.mCompositeId.Add(0);
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // As the meshes send them: a count, then elements of varying size.
                TestCommand.WriteArray(new List<Parameter> { first, second }, writer, true, false);
            }
            BinaryReader r = new BinaryReader(new MemoryStream(stream.ToArray()));
            Assert.Equal(2, r.ReadInt32());

            // A false flag means the string is new, so its hash and then its text follow.
            Assert.False(r.ReadBoolean());
            uint nameHash = r.ReadUInt32();
            Assert.Equal("Phase", Utf16(r));
            Assert.False(r.ReadBoolean());
            Assert.Equal(first.mParamValueHash, r.ReadUInt32());
            Assert.Equal("Phase 1", Utf16(r));
            Assert.Equal("Site Data", Utf16(r));
            // The trailing uints read as a count and then ids: 1 then 2 here, and 2 then 0 and
            // uint.MaxValue for the second parameter.
            Assert.Equal(new uint[] { 1, 2 }, new[] { r.ReadUInt32(), r.ReadUInt32() });
            Assert.False(r.ReadBoolean());

            // The name was written before: its flag and hash only. The group name goes every time.
            Assert.True(r.ReadBoolean());
            Assert.Equal(nameHash, r.ReadUInt32());
            // "Phase 2" was not seen before, so the value is written in full even though the name
            // was not.
            Assert.False(r.ReadBoolean());
            Assert.Equal(second.mParamValueHash, r.ReadUInt32());
            Assert.Equal("Phase 2", Utf16(r));
            Assert.Equal("Site Data", Utf16(r));
            Assert.Equal(new uint[] { 2, 0, uint.MaxValue }, new[] { r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32() });
            Assert.False(r.ReadBoolean());
            // Ending exactly at the end of the stream shows that no extra field is written for
            // either parameter.
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
            Parameter.sStringHashes.Clear();
        }

        [Fact]
        public void LaunchProductsAreTheKeysWithAnInstallLocation()
        {
            Assert.Throws<NoFuzorLaunchException>(() =>
            {
                int none = -1;
                FuzorLaunchForm.GetFuzorLaunchSku(new List<string>(), 0, ref none);
            });

            // If the base key already existed, cleanup deletes only the two test keys; otherwise
            // it removes the whole base key that this test created.
            bool hadBase = Registry.CurrentUser.OpenSubKey("Software\\Fuzor") != null;
            // Lower case: Mono's registry keeps key names that way.
            string name = "test " + Guid.NewGuid().ToString("N");
            string installed = FuzorLaunchForm.FuzorRegistryBaseKey + "\\" + name + " a";
            string empty = FuzorLaunchForm.FuzorRegistryBaseKey + "\\" + name + " b";
            try
            {
                Registry.SetValue(installed, "InstallLocation", "/opt/viewer/");
                Registry.SetValue(empty, "InstallLocation", "");
                // The key with an empty InstallLocation is left out of the list, and the list is
                // in ordinal order.
                List<string> keys = FuzorLaunchForm.fuzorRegistryEntries.ToList();
                Assert.Contains(installed, keys);
                Assert.DoesNotContain(empty, keys);
                Assert.Equal(keys.OrderBy(k => k, StringComparer.Ordinal), keys);

                // The product's list position is handed to the form as the remembered index;
                // GetFuzorLaunchSku returns that key and writes the same index back through sku.
                int index = keys.IndexOf(installed);
                int sku = -1;
                using (BatchSyncForm form = new BatchSyncForm(() => { }, index))
                {
                    Assert.Equal(installed, form.GetFuzorLaunchSku(ref sku));
                    Assert.Equal(index, sku);
                }
                // A remembered index past the list falls back to the first product.
                using (SyncOptionsForm form = new SyncOptionsForm(() => { }, () => { }, keys.Count))
                {
                    Assert.Equal(keys[0], form.GetFuzorLaunchSku(ref sku));
                    Assert.Equal(0, sku);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(hadBase ? "Software\\Fuzor\\" + name + " a" : "Software\\Fuzor", false);
                if (hadBase)
                {
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\Fuzor\\" + name + " b", false);
                }
            }
        }

        /// <summary>
        /// Reads an Int32 byte count, then that many UTF-16 little-endian bytes; "Phase" takes 10
        /// bytes, 2 per character.
        /// </summary>
        private static string Utf16(BinaryReader r)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32()));
        }
    }
}
