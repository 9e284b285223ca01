/*
 * Specializes the device index for the root generic device, which has no real fallback. Its
 * Resolve makes it its own fallback, and that self-link ends the ActualDeviceRoot walk. Unlike
 * other devices, it can gain new capabilities. Define writes the new capability into a patch and
 * propagates it with null as the expected old value, filling the slot in every derived device that
 * has nothing there yet. ImportPatch calls Define for unknown names and Set for known ones.
 */
using System;

namespace Albezo.Wurfl
{
    public class WurflGenericDeviceIndex : WurflDeviceIndex
    {
        private static readonly log4net.ILog logger
            = log4net.LogManager.GetLogger(typeof(WurflGenericDeviceIndex));

        public WurflGenericDeviceIndex(WurflIndex index, WurflDevice device) : base(index, device)
        {
            if (index.Manifest != null) logger.Debug(string.Format("Generic device for manifest {0} is up and alive", index.Manifest.Uri));
        }

        internal override void Resolve()
        {
            if (fallback == null)
                fallback = this;
        }

        public void Define(WurflRef dataRef, string groupName, string capabilityName, string capabilityValue)
        {
            if (dataRef == null) throw new ArgumentNullException("dataRef");
            if (capabilityName == null) throw new ArgumentNullException("capabilityName");
            if (capabilityValue == null) throw new ArgumentNullException("capabilityValue");

            // The reference must belong to this index's manifest, and so must its resolved
            // PatchesRef.
            if (dataRef.Manifest != index.Manifest || dataRef.PatchesRef == null || dataRef.PatchesRef.Manifest != index.Manifest)
                throw new ArgumentException("Not part of the index");

            if (this[capabilityName] != null)
                throw new ArgumentException("Capability already defined", capabilityName);

            // Passing null as the original skips the consistency check in Set. The value is
            // written into the patch that dataRef names.
            WurflCapability newValue = Set(dataRef.PatchesRef, null, groupName, capabilityName, capabilityValue);

            // Internalize with true gives the new name a slot. Since the expected old value is
            // null, Propagate fills that slot here and in each derived device where it is still
            // empty or not yet present.
            Propagate(index.Internalize(capabilityName, true), null, newValue);
        }


        // duplication with WurflDeviceIndex.ImportPatch
        internal override void ImportPatch(WurflDevice deviceData)
        {
            if (deviceData.Group == null) return;
            foreach (WurflGroup pg in deviceData.Group)
            {
                if (pg.Capability == null) continue;
                foreach (WurflCapability pc in pg.Capability)
                {
                    WurflCapability d = this[pc.Name];

                    if (d == null)
                    {
                        // The main data file's reference is the default. It is replaced by the
                        // last patch in index.Patches whose generic device already has a group
                        // with this id.
                        WurflRef dataRef = index.Wurfl.Src;
                        foreach (WurflPatch x in index.Patches)
                            if (x.Devices["generic"] != null && x.Devices["generic"][pg.Id] != null)
                                dataRef = x.Src;
                        Define(dataRef, pg.Id, pc.Name, pc.Value);
                    }
                    else
                    {
                        if (d.Group.Id != pg.Id)
                            throw new WurflImportException(
                                string.Format("Import failed: device {0} has capability {1} in group {2}, expected {3}", deviceData.Id, pc.Name, pg.Id, d.Group.Id));

                        Set(pc.Name, pc.Value);
                    }
                }
            }
        }
    }
    
}
