/*
 * Tests loading, querying, editing, saving and merging a Wurfl device index built from a manifest
 * that names a data file and its patches. Each test loads a fresh TestData copy. Devices are
 * looked up by id or by user agent, either exactly or loosely, and capabilities resolve through
 * each device's fallback chain. Edits made with Set, Inherit and Define are expected to go into
 * patch data and reach devices that fall back to the edited one. They are then saved as XML and
 * carried between indexes through Diff and ImportPatch.
 */
using System;
using System.IO;
using Albezo.Wurfl;
using Xunit;

namespace Albezo.Wurfl.Tests
{
    public class IndexTests
    {
        [Fact]
        public void LoadAppliesPatchesInManifestOrderFromPathOrUri()
        {
            using (TestData data = new TestData())
            {
                WurflIndex byPath = data.Load();
                // The same manifest is loaded a second time through a file URI, and both indexes
                // must give identical answers.
                WurflIndex byUri = new WurflDownloader().LoadWurfl(new Uri(data.Manifest));
                foreach (WurflIndex index in new WurflIndex[] { byPath, byUri })
                {
                    // 30 is the value patch.xml puts over the base file's value.
                    Assert.Equal("30", index.GetDeviceById("nokia_n92_ver1")["columns"].Value);
                    Assert.Equal("N95", index.GetDeviceById("nokia_n95_ver1")["model_name"].Value);
                }
                // LoadData and LoadPatch read a single file without a manifest: 8 devices in the
                // base file and 2 in the patch.
                Assert.Equal(8, new WurflDownloader().LoadData(data["wurfl.xml"]).Devices.Device.Count);
                Assert.Equal(2, new WurflDownloader().LoadPatch(data["patch.xml"]).Devices.Device.Count);

                data.LoadPatch("later.xml", "<device id='nokia_n92_ver1' user_agent='NokiaN92-2' fall_back='nokia_generic_series60'><group id='display'><capability name='columns' value='31' /></group></device>");
                // Both the base file and patch.xml list later.xml as a patch, and later.xml is
                // declared after patch.xml, so its 31 wins because patches apply in manifest
                // order.
                WurflIndex twoPatches = new WurflDownloader().LoadWurfl(data.WriteManifest("two.xml",
                    "<wurfl src='wurfl.xml' patches='later.xml' /><wurfl_patch src='patch.xml' patches='later.xml' /><wurfl_patch src='later.xml' />"));
                Assert.Equal("31", twoPatches.GetDeviceById("nokia_n92_ver1")["columns"].Value);
            }
        }

        [Fact]
        public void LoadRefusesMissingFilesAndBadPatchReferences()
        {
            using (TestData data = new TestData())
            {
                WurflDownloader downloader = new WurflDownloader();
                // The exception's ManifestUri names the manifest that was asked for.
                WurflLoadingException missing = Assert.Throws<WurflLoadingException>(() => downloader.LoadWurfl(data["none.xml"]));
                Assert.EndsWith("none.xml", missing.ManifestUri.ToString());
                // Each manifest breaks one rule: a missing data file, a patch that lists the base
                // file as its patch, or a base or patch naming a patch file the manifest never
                // declares.
                string[] bad = {
                    "<wurfl src='none.xml' />",
                    "<wurfl src='wurfl.xml' patches='patch.xml' /><wurfl_patch src='patch.xml' patches='wurfl.xml' />",
                    "<wurfl src='wurfl.xml' patches='elsewhere.xml' /><wurfl_patch src='patch.xml' />",
                    "<wurfl src='wurfl.xml' /><wurfl_patch src='patch.xml' patches='elsewhere.xml' />",
                };
                foreach (string refs in bad)
                {
                    string manifest = data.WriteManifest("bad.xml", refs);
                    // Every failure reports the manifest being loaded, not the file that broke the
                    // rule.
                    Assert.EndsWith("bad.xml", Assert.Throws<WurflLoadingException>(() => downloader.LoadWurfl(manifest)).ManifestUri.ToString());
                }
            }
        }

        [Fact]
        public void LookUpByIdAndUserAgentThroughTheFallbackChain()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                WurflDeviceIndex n92 = index.GetDeviceById("nokia_n92_ver1");
                // Each value may come from the device itself or from any ancestor on its fallback
                // chain.
                Assert.Equal("320", n92["resolution_width"].Value);
                Assert.Equal("Nokia", n92["brand_name"].Value);
                Assert.Equal("application/vnd.wap.xhtml+xml", n92["xhtmlmp_preferred_mime_type"].Value);
                Assert.Equal("30", n92["columns"].Value);
                // An unknown capability reads as null here, while Set throws for one.
                Assert.Null(n92["no_such_capability"]);
                // Lookup by user agent, by id and through the indexer return the same object.
                Assert.Same(n92, index.GetDeviceByUa("NokiaN92-2"));
                Assert.Same(n92, index["nokia_n92_ver1"]);
                Assert.Null(index.GetDeviceById("no_such_device"));
                Assert.Null(index.GetDeviceByUa("NoSuchPhone"));

                // A device's own capability that its fallback lacks leaves a gap past the end of
                // the fallback's slots.
                data.LoadPatch("own.xml",
                    "<device id='one' user_agent='One' fall_back='generic'><group id='test'><capability name='one_only' value='1' /></group></device>" +
                    "<device id='two' user_agent='Two' fall_back='generic'><group id='test'><capability name='two_only' value='2' /></group></device>");
                // own.xml is declared both as the base file's patch and as a patch file, as the
                // reference rules above require.
                WurflIndex own = new WurflDownloader().LoadWurfl(data.WriteManifest("own_manifest.xml", "<wurfl src='wurfl.xml' patches='own.xml' /><wurfl_patch src='own.xml' />"));
                Assert.Equal("2", own.GetDeviceById("two")["two_only"].Value);
                // A capability that only a sibling defines reads as null, and unrelated devices
                // are unaffected.
                Assert.Null(own.GetDeviceById("two")["one_only"]);
                Assert.Equal("Nokia", own.GetDeviceById("nokia_n92_ver1")["brand_name"].Value);
            }
        }

        [Fact]
        public void LooseLookUpRatesItsMatch()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                // EXACT is expected for an identical agent, REVISION_MISMATCH for the same device
                // with other version text, LOOSE for a prefix match, and SUSPICIOUS for the
                // desktop-style agent.
                AssertLoose(index, "NokiaN92-2", "nokia_n92_ver1", WurflLooseMatch.MatchQuality.EXACT);
                AssertLoose(index, "NokiaN95/2.0 (20.0.015) Profile/MIDP-2.0", "nokia_n95_ver1", WurflLooseMatch.MatchQuality.REVISION_MISMATCH);
                AssertLoose(index, "Nokia6600/4.09.1 (SymbianOS/7.0s)", "nokia_6600_ver1", WurflLooseMatch.MatchQuality.LOOSE);
                AssertLoose(index, "Mozilla/5.0 (iPhone; U; CPU like Mac OS X)", "apple_iphone_ver1", WurflLooseMatch.MatchQuality.SUSPICIOUS);
                // Residue is what follows the matched device's agent, here everything from the
                // first slash on.
                Assert.Equal("/4.09.1 (SymbianOS/7.0s)", index.GetDeviceByUaLoose("Nokia6600/4.09.1 (SymbianOS/7.0s)").Residue);
            }
        }

        static void AssertLoose(WurflIndex index, string ua, string id, WurflLooseMatch.MatchQuality quality)
        {
            WurflLooseMatch match = index.GetDeviceByUaLoose(ua);
            Assert.Equal(id, match.Index.Device.Id);
            Assert.Equal(quality, match.Quality);
        }

        [Fact]
        public void SetGoesIntoThePatchFileAndReachesDerivedDevices()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                WurflDeviceIndex series60 = index.GetDeviceById("nokia_generic_series60");
                WurflDeviceIndex n6600 = index.GetDeviceById("nokia_6600_ver1");
                WurflDeviceIndex n92 = index.GetDeviceById("nokia_n92_ver1");
                string changed = null;
                // The handler is on a descendant, so it reports the device whose inherited value
                // changed, not the device that was edited.
                n6600.CapabilityChanged += delegate(WurflDeviceIndex device, WurflCapability capability) { changed = device.Device.Id + "." + capability.Name + "=" + capability.Value; };

                // The edit reaches a descendant with no value of its own, while the device that
                // overrides columns with 30 keeps its override.
                series60.Set("columns", "21");

                Assert.Equal("21", n6600["columns"].Value);
                Assert.Equal("nokia_6600_ver1.columns=21", changed);
                Assert.Equal("30", n92["columns"].Value);
                // The edit goes into the first patch's data, and that patch is flagged for saving.
                WurflRef patchRef = (WurflRef)index.Manifest.PatchRef[0];
                Assert.True(patchRef.NeedsSaving);
                Assert.Equal("21", patchRef.Data.Devices["nokia_generic_series60"]["display"]["columns"].Value);
                // Set refuses a capability no device defines, throwing
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => series60.Set("no_such_capability", "1"));
            }
        }

        [Fact]
        public void InheritMakesADeviceAndActualDeviceRootFindsItsRoot()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                WurflDeviceIndex n92 = index.GetDeviceById("nokia_n92_ver1");
                WurflDeviceIndex n95 = index.GetDeviceById("nokia_n95_ver1");
                // The root is found by walking up the fallback chain to the nearest device flagged
                // as a root; a generic device with none above it gives null.
                Assert.Same(n92, n95.ActualDeviceRoot);
                Assert.Null(index.GetDeviceById("generic_xhtml").ActualDeviceRoot);

                // Passing true makes the new device its own root, and its agent becomes available
                // to exact lookup.
                WurflDeviceIndex child = n95.Inherit("nokia_n95_child", "NokiaN95-child", true);
                Assert.Same(child, index.GetDeviceByUa("NokiaN95-child"));
                Assert.Equal("N95", child["model_name"].Value);
                Assert.Same(child, child.ActualDeviceRoot);
                // A duplicate id and a duplicate user agent are both refused.
                Assert.Throws<ArgumentException>(() => n95.Inherit("nokia_n95_child", "Other", false));
                Assert.Throws<ArgumentException>(() => n95.Inherit("other", "NokiaN92-2", false));

                // Setting the flag on the device makes it its own root; clearing it restores the
                // root inherited from above.
                n95.ChangeActualDeviceRoot(true);
                Assert.Same(n95, n95.ActualDeviceRoot);
                n95.ChangeActualDeviceRoot(false);
                Assert.Same(n92, n95.ActualDeviceRoot);
            }
        }

        [Fact]
        public void DefineAddsACapabilityToEveryDevice()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                WurflDeviceIndex n95 = index.GetDeviceById("nokia_n95_ver1");
                // Defining on the generic device, in the given file and group, lets every device
                // inherit the new capability.
                index.GenericDevice.Define(index.Manifest.DataRef, "test", "new_capability", "x");
                Assert.Equal("x", n95["new_capability"].Value);
                Assert.Equal("x", index.GetDeviceById("apple_iphone_ver1")["new_capability"].Value);
                // Redefining an existing name fails, and so does a data reference taken from
                // another index's manifest.
                Assert.Throws<ArgumentException>(() => index.GenericDevice.Define(index.Manifest.DataRef, "test", "new_capability", "y"));
                Assert.Throws<ArgumentException>(() => index.GenericDevice.Define(data.Load().Manifest.DataRef, "test", "other", "y"));
            }
        }

        [Fact]
        public void OverridePatchesChoosesThePatchThatTakesChanges()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                // Adds a new patch that takes later edits and marks the manifest for saving.
                WurflPatch runtime = index.Manifest.OverridePatches("runtime.xml");
                Assert.True(index.Manifest.NeedsSaving);
                index.GetDeviceById("nokia_6600_ver1").Set("rows", "11");
                Assert.Equal("11", runtime.Devices["nokia_6600_ver1"]["display"]["rows"].Value);
                // Asking again for the same name returns the patch already added.
                Assert.Same(runtime, index.Manifest.OverridePatches("runtime.xml"));

                // An existing patch file is refused unless forced; forcing moves it to the end of
                // the patch list, where it takes the edits.
                Assert.Throws<ArgumentException>(() => index.Manifest.OverridePatches("patch.xml"));
                WurflPatch patch = index.Manifest.ForceOverridePatches("patch.xml");
                Assert.Equal("patch.xml", ((WurflRef)index.Manifest.PatchRef[index.Manifest.PatchRef.Count - 1]).Src);
                index.GetDeviceById("apple_iphone_ver1").Set("rows", "12");
                Assert.Equal("12", patch.Devices["apple_iphone_ver1"]["display"]["rows"].Value);
            }
        }

        [Fact]
        public void SaveWritesChangedFilesWithCharacterEntities()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                // The value mixes a Latin-1 letter and a character outside the Basic Multilingual
                // Plane.
                index.GetDeviceById("nokia_n92_ver1").Set("model_name", "N92 caf\u00e9 \U0001F4F1");
                Directory.CreateDirectory(data["saved"]);
                new WurflUploader().SaveWurfl(index, Path.Combine(data["saved"], "manifest.xml"));
                string patch = File.ReadAllText(Path.Combine(data["saved"], "patch.xml"));
                // Non-ASCII text is written as numeric character references, so the raw letter
                // never appears, yet reading the file back restores the exact string.
                Assert.Contains("N92 caf&#", patch);
                Assert.DoesNotContain("\u00e9", patch);
                WurflIndex saved = new WurflDownloader().LoadWurfl(Path.Combine(data["saved"], "manifest.xml"));
                Assert.Equal("N92 caf\u00e9 \U0001F4F1", saved.GetDeviceById("nokia_n92_ver1")["model_name"].Value);
                Assert.Equal("N95", saved.GetDeviceById("nokia_n95_ver1")["model_name"].Value);

                // The comment marks the base file; since only a capability in another file
                // changes, the base file is expected to be left as it was.
                File.AppendAllText(data["wurfl.xml"], "<!-- unchanged -->");
                WurflIndex inPlace = data.Load();
                inPlace.GetDeviceById("nokia_6600_ver1").Set("model_name", "6600 saved");
                // With no path given, saving writes back to the files the index was loaded from.
                new WurflUploader().SaveWurfl(inPlace);
                Assert.Contains("<!-- unchanged -->", File.ReadAllText(data["wurfl.xml"]));
                Assert.Equal("6600 saved", data.Load().GetDeviceById("nokia_6600_ver1")["model_name"].Value);
            }
        }

        [Fact]
        public void ImportPatchAppliesValuesAndNewDevices()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                // The patch sets a new capability on the generic device, changes a value on an
                // existing device, and adds a device that falls back to it.
                index.ImportPatch(data.LoadPatch("import.xml",
                    "<device id='generic' user_agent='' fall_back='root'><group id='test'><capability name='imported' value='yes' /></group></device>" +
                    "<device id='nokia_6600_ver1' user_agent='Nokia6600' fall_back='nokia_generic_series60'><group id='display'><capability name='columns' value='25' /></group></device>" +
                    "<device id='nokia_6600_test' user_agent='Nokia6600-test' fall_back='nokia_6600_ver1'><group id='display'><capability name='resolution_width' value='200' /></group></device>"));
                Assert.Equal("25", index.GetDeviceById("nokia_6600_ver1")["columns"].Value);
                WurflDeviceIndex added = index.GetDeviceByUa("Nokia6600-test");
                Assert.Equal("200", added["resolution_width"].Value);
                // The added device inherits both the imported 25 and the new generic capability.
                Assert.Equal("25", added["columns"].Value);
                Assert.Equal("yes", added["imported"].Value);
            }
        }

        [Fact]
        public void ImportPatchRefusesRuleBreaks()
        {
            using (TestData data = new TestData())
            {
                WurflIndex index = data.Load();
                // Refused: a fallback to an unknown device, a user agent already in use, a
                // capability no device defines, and a known capability placed in a group other
                // than its own.
                string[] bad = {
                    "<device id='orphan' user_agent='Orphan' fall_back='no_such_device' />",
                    "<device id='copy' user_agent='Nokia6600' fall_back='nokia_6600_ver1' />",
                    "<device id='nokia_6600_ver1' user_agent='Nokia6600' fall_back='nokia_generic_series60'><group id='display'><capability name='brand_new' value='1' /></group></device>",
                    "<device id='nokia_6600_ver1' user_agent='Nokia6600' fall_back='nokia_generic_series60'><group id='markup'><capability name='columns' value='1' /></group></device>",
                };
                foreach (string device in bad)
                    Assert.Throws<WurflImportException>(() => index.ImportPatch(data.LoadPatch("bad.xml", device)));
            }
        }

        [Fact]
        public void DiffMakesAPatchThatTurnsOneIndexIntoTheOther()
        {
            using (TestData data = new TestData())
            {
                // The child comes before its parent, and the parent is flagged as a root, so the
                // import must cope with order and carry the flag.
                data.LoadPatch("extra.xml",
                    "<device id='nokia_6600_y' user_agent='Nokia6600-y' fall_back='nokia_6600_x'><group id='product_info'><capability name='model_name' value='6600 y' /></group></device>" +
                    "<device id='nokia_6600_x' user_agent='Nokia6600-x' fall_back='nokia_6600_ver1' actual_device_root='true'><group id='display'><capability name='resolution_width' value='100' /></group></device>");
                // This index gets extra.xml, a changed ancestor value and a new generic
                // capability.
                WurflIndex that = new WurflDownloader().LoadWurfl(data.WriteManifest("that.xml",
                    "<wurfl src='wurfl.xml' patches='patch.xml' /><wurfl_patch src='patch.xml' /><wurfl_patch src='extra.xml' />"));
                that.GetDeviceById("nokia_generic_series60").Set("columns", "22");
                that.GenericDevice.Define(that.Manifest.DataRef, "test", "new_capability", "x");

                WurflIndex source = data.Load();
                // A device that exists only in the source is not deleted by the diff; Diff writes
                // no entry for it.
                source.GetDeviceById("generic").Inherit("only_here", "OnlyHere", false);
                WurflPatch diff = source.Diff(that);
                Assert.Null(diff.Devices["only_here"]);
                WurflIndex index = data.Load();
                index.ImportPatch(diff);

                // After importing the diff, every non-null capability of every device must read
                // the same in the fresh index; building the strings with the id and name makes any
                // mismatch readable.
                foreach (string id in that.AllDeviceIds)
                    foreach (WurflCapability capability in that.GetDeviceById(id).GetCapabilities())
                        if (capability != null)
                            Assert.Equal(id + "." + capability.Name + "=" + capability.Value, id + "." + capability.Name + "=" + index.GetDeviceById(id)[capability.Name].Value);
                // The root flag from extra.xml is expected to travel through the diff.
                Assert.Same(index.GetDeviceById("nokia_6600_x"), index.GetDeviceById("nokia_6600_y").ActualDeviceRoot);
            }
        }
    }
}
