/*
 * Keeps, for one device, a table that maps interned capability slot numbers to the WurflCapability
 * objects that apply to it, and keeps that table current as patches and runtime edits arrive. The
 * constructor fills slots from the device's own groups. Resolve then links the device to its
 * fallback, copies the fallback's entries into empty slots, and adds itself to the fallback's
 * derived list. Slot numbers come from index.Internalize, so one WurflIndex must hand out the same
 * numbers to every device. Changes flow through Propagate, which replaces a slot only while it
 * still holds the old object and then recurses into derived devices. Set, Inherit and
 * ChangeActualDeviceRoot also write into the runtime patch document and mark it for saving.
 */
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections;
using System.Web.Mobile;
using System.Runtime.CompilerServices;


namespace Albezo.Wurfl {
    /// <summary>
    /// Represents an index of devices, where device is a lookup structure of all
    /// capabilities available for a target device, taking fallback policy into consideration.
    /// </summary>
    /// 
    public class WurflDeviceIndex
    {
        /// <summary>
        /// The shared index supplies name interning, device lookup by id or user agent, and the
        /// generic device.
        /// </summary>
        protected WurflIndex index;
        private WurflDevice device;

        /// <summary>
        /// Slot i holds the capability whose name interns to i, or null. The list grows on demand
        /// through GetSparse.
        /// </summary>
        private ArrayList capabilitiesMap;
        /// <summary>
        /// This flag is read through Convert.ToBoolean, so null counts as false and "true" or
        /// "True" count as true.
        /// </summary>
        private string actualDeviceRoot;

        /// <summary>
        /// This stays null until Resolve runs. The generic device points to itself here.
        /// </summary>
        protected WurflDeviceIndex fallback;

        /// <summary>
        /// These are the devices whose fallback is this one, added by their own Resolve. Propagate
        /// walks this list to reach them.
        /// </summary>
        private ArrayList derived = new ArrayList();
        private ArrayList patchedBy = new ArrayList();

        public WurflDeviceIndex(WurflIndex index, WurflDevice device)
        {
            this.index = index;
            this.device = device;

            // Only the device's own capabilities go in here. Inherited ones are copied later by
            // Resolve.
            BuildIndex();
        }

            

        public override string ToString()
        {
            return string.Format("WurflDeviceIndex('{0}', '{1}')", device.Id, device.UserAgent);
        }

        public WurflIndex Index
        {
            get
            {
                return index;
            }
        }

        /// <summary>
        /// Before storing each capability, this sets its Group and Device back-references, which
        /// Patch and Set read later. Passing true to Internalize gives previously unseen names a
        /// new slot. A repeated name overwrites the earlier entry.
        /// </summary>
        private void BuildIndex()
        {
            actualDeviceRoot = device.ActualDeviceRoot;
            capabilitiesMap = new ArrayList(500);

            if (device.Group != null)
            {
                foreach (WurflGroup grp in device.Group)
                {
                    if (grp.Capability != null)
                    {
                        foreach (WurflCapability capability in grp.Capability)
                        {
                            capability.Group = grp;
                            capability.Device = device;
                            SetSparse(index.Internalize(capability.Name, true), capability);
                        }
                    }
                }
            }
        }

        private static readonly log4net.ILog logger
            = log4net.LogManager.GetLogger(typeof(WurflDeviceIndex));

        /// <summary>
        /// GetSparse is called first to pad the list, so the indexer assignment never runs past
        /// Count.
        /// </summary>
        private void SetSparse(int neededIdx, WurflCapability cap)
        {
            // set pseudonames to null
            GetSparse(neededIdx);
            capabilitiesMap[neededIdx] = cap;
        }

        /// <summary>
        /// Example: with Count 3 and neededIdx 5, this adds nulls at 3, 4 and 5, making Count 6,
        /// and returns null.
        /// </summary>
        private WurflCapability GetSparse(int neededIdx)
        {
            // make the size n + 1 or more with n = neededIdx
            for (int i = capabilitiesMap.Count; i <= neededIdx; i++)
                capabilitiesMap.Add(null);
            return capabilitiesMap[neededIdx] as WurflCapability;
        }

        public WurflDeviceIndex Fallback
        {
            get
            {
                return fallback;
            }
        }

        public WurflDeviceIndex[] Derived
        {
            get
            {
                // Each call builds a new array, so changing the result does not change the list.
                return derived.ToArray(typeof(WurflDeviceIndex)) as WurflDeviceIndex[];
            }
        }

        public WurflDevice[] PatchedBy
        {
            get
            {
                return patchedBy.ToArray(typeof(WurflDevice)) as WurflDevice[];
            }
        }

        /// <summary>
        /// Applies another device index built for the same device id. Before Resolve has run, a
        /// user agent mismatch is only logged and the patch's fallback id replaces this one. After
        /// Resolve, a mismatch throws and the fallback id is left unchanged.
        /// </summary>
        public void Patch(WurflDeviceIndex patchDeviceIndex)
        {
            if (fallback == null)
            {
                if (device.UserAgent != patchDeviceIndex.device.UserAgent)
                    logger.Error(string.Format("Patch: device id='{0}': user_agent mismatch '{1} was '{2}'", patchDeviceIndex.device.Id, patchDeviceIndex.device.UserAgent, device.UserAgent));
                device.FallbackId = patchDeviceIndex.Device.FallbackId;
            }
            else
            {
                if (device.UserAgent != patchDeviceIndex.device.UserAgent)
                    throw new ArgumentException("You must rebuild indexes if you change user_agent strings", "Patch for " + patchDeviceIndex.device.Id);
            }

            // The patch changes the root flag only when it sets one itself.
            if (patchDeviceIndex.actualDeviceRoot != null) actualDeviceRoot = patchDeviceIndex.actualDeviceRoot;
            patchedBy.Add(patchDeviceIndex.Device);

            // The map is padded once up to the patch's length, so the GetSparse calls in the loop
            // below find their slots already present.
            if (capabilitiesMap.Count < patchDeviceIndex.capabilitiesMap.Count)
            {
                capabilitiesMap.Capacity = patchDeviceIndex.capabilitiesMap.Capacity;
                GetSparse(patchDeviceIndex.capabilitiesMap.Count - 1);
            }

            for (int patchIdx = 0; patchIdx < patchDeviceIndex.capabilitiesMap.Count; patchIdx++)
            {
                WurflCapability patch = patchDeviceIndex.capabilitiesMap[patchIdx] as WurflCapability;
                // Empty slots in the patch are skipped, so a patch never removes a capability.
                if (patch == null) continue;
                WurflCapability orig = GetSparse(patchIdx);
                if (orig != null)
                {
                    // validate group
                    if (orig.Group.Id != patch.Group.Id)
                        logger.Warn(string.Format("Patch: capability '{0}': group id mismatch '{1}' was '{2}'", patch.Name, patch.Group.Id, orig.Group.Id));
                }
                // orig is passed as the expected old value, so the patch replaces it here and in
                // every derived device that still shares that same object. A derived device with
                // its own override keeps it.
                Propagate(patchIdx, orig, patch);
            }
        }

        public event CapabilityChangedDelegate CapabilityChanged
        {
            // Handlers are added and removed under a lock on this instance.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                capabilityChanged += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                capabilityChanged -= value;
            }
        }

        public delegate void CapabilityChangedDelegate(WurflDeviceIndex deviceIndex, WurflCapability newCapability);
        CapabilityChangedDelegate capabilityChanged;

        /// <summary>
        /// The slot is replaced only if it holds exactly cap, by reference. A device that overrides
        /// the value stops the recursion down its branch. Example: generic holds X=a, a phone
        /// inherits that same object, and its child overrides X=b. Patching X then updates generic
        /// and the phone, but the child keeps b and its derived devices are not visited. When cap
        /// is null, only slots that are still empty are filled.
        /// </summary>
        internal void Propagate(int idx, WurflCapability cap, WurflCapability patchCapability)
        {
            WurflCapability sparse = GetSparse(idx);
            if (!object.ReferenceEquals(sparse, cap)) return;

            SetSparse(idx, patchCapability);
            if (capabilityChanged != null) capabilityChanged(this, patchCapability);

            foreach (WurflDeviceIndex dev in derived)
            {
                dev.Propagate(idx, cap, patchCapability);
            }
        }

        public WurflDevice Device
        {
            get
            {
                return device;
            }
        }

        /// <summary>
        /// The array has one element per slot, including nulls for names this device does not have.
        /// </summary>
        public WurflCapability[] GetCapabilities()
        {
            return (WurflCapability[])
                capabilitiesMap.ToArray(typeof(WurflCapability));


        }

        public WurflCapability this[string name]
        {
            get
            {
                // With false, Internalize returns a negative number for a name the index has never
                // seen, and the indexer returns null for it.
                int idx = index.Internalize(name, false);
                if (idx < 0) return null;
                // A name that is known to the index but lies beyond this device's map throws
                // instead of returning null.
                if (idx >= capabilitiesMap.Count)
                    throw new ArgumentOutOfRangeException
                        ("name", name, string.Format("Expected max {0} got {1}",
                        capabilitiesMap.Count, idx));
                return capabilitiesMap[idx] as WurflCapability;
            }
        }

        /// <summary>
        /// Runs only once, because a set fallback returns early. A missing fallback id falls back
        /// to the generic device. Entries are copied from whatever the fallback holds at this
        /// moment, so inherited entries arrive only if the fallback has already been resolved.
        /// </summary>
        internal virtual void Resolve()
        {
            if (fallback != null) return;
            if (device.Id == "generic")
                throw new ApplicationException("Generic device should use a separate type");
            fallback = index.GetDeviceById(device.FallbackId);
            if (fallback == null)
            {
                logger.Error(string.Format("Device {0} non-existing fallback '{1}', using 'generic'", device.Id, device.FallbackId));
                fallback = index.GenericDevice;
            }
            // Own slots are kept, gaps are taken from the fallback where it has the slot, and the
            // fallback's extra trailing slots are appended.
            capabilitiesMap.Capacity = Math.Max(capabilitiesMap.Capacity, fallback.capabilitiesMap.Capacity);
            // Example: own slots [A, null, C] with fallback [A', B', C', D'] give [A, B', C, D'].
            int i = 0;
            for (; i < capabilitiesMap.Count; i++)
            {
                if (capabilitiesMap[i] == null && i < fallback.capabilitiesMap.Count)
                    capabilitiesMap[i] = fallback.capabilitiesMap[i];
            }
            for (; i < fallback.capabilitiesMap.Count; i++)
            {
                capabilitiesMap.Add(fallback.capabilitiesMap[i]);
            }

            // Being in the fallback's derived list is what lets later Propagate calls reach this
            // device.
            fallback.derived.Add(this);
        }

        public void Set(string capabilityName, string capabilityValue)
        {
            // Only capabilities that already exist can be set. New names go through
            // WurflGenericDeviceIndex.Define.
            WurflCapability currentValue = this[capabilityName];

            if (currentValue == null)
                throw new ArgumentOutOfRangeException("capabilityName", capabilityName, "Capability not defined");

            // The new value goes into the patch that the current value's source file names through
            // PatchesRef. Propagate then passes the new object to this device and to every derived
            // device still holding the old one.
            WurflCapability newCapability = Set(currentValue.Device.WurflData.Src.PatchesRef, currentValue, currentValue.Group.Id, capabilityName, capabilityValue);

            Propagate(index.Internalize(capabilityName, false), currentValue, newCapability);
        }

        /// <summary>
        /// Finds or creates this device's record in the patch document, copying its id, fallback,
        /// user agent and root flag. It then finds or creates the group and adds a new capability
        /// object. The d_s, g_s and c_s strings feed only the debug log.
        /// </summary>
        internal WurflCapability Set(WurflRef runtime_patch_ref, WurflCapability original_capability, string group_name, string capabilityName, string capabilityValue)
        {
            WurflAbstractBase patch = runtime_patch_ref.Data;
            WurflDevice wurfl_device = patch.Devices[device.Id];

            string d_s;
            if (wurfl_device == null)
            {
                wurfl_device = new WurflDevice();
                wurfl_device.ActualDeviceRoot = device.ActualDeviceRoot;
                wurfl_device.FallbackId = device.FallbackId;
                wurfl_device.Id = device.Id;
                wurfl_device.UserAgent = device.UserAgent;
                wurfl_device.WurflData = patch;
                patch.Devices.Add(wurfl_device);
                d_s = "[new]";
                patchedBy.Add(wurfl_device);
            }
            else d_s = "[found]";

            WurflGroup group = wurfl_device[group_name];
            string g_s;
            if (group == null)
            {
                group = new WurflGroup();
                group.Id = group_name;
                wurfl_device.Add(group);
                g_s = "[new]";
            }
            else g_s = "[found]";

            WurflCapability old_cap = group[capabilityName];

            string c_s = (old_cap != null) ? "[replaced]" : "[new]";

            WurflCapability new_cap = new WurflCapability();
            new_cap.Device = wurfl_device;
            new_cap.Group = group;
            new_cap.Name = capabilityName;
            new_cap.Value = capabilityValue;

            group.Add(new_cap);

            logger.Debug(string.Format("{0}/{1}/{2} -> {3}/{4}{5}/{6}{7}={8}",
                original_capability == null ? null : original_capability.Device.WurflData.Src.Src,
                original_capability == null ? null : original_capability.Device.Id,
                capabilityName,

                patch.Src.Src, wurfl_device.Id, d_s,
                group.Id, g_s,
                new_cap.Name, c_s, new_cap.Value));

            // The patch's existing entry must be the very object being replaced. Otherwise the
            // patch and the index disagree and this throws. When original_capability is null, as
            // from Define, the check is skipped.
            if (original_capability != null && old_cap != null && !object.ReferenceEquals(old_cap, original_capability))
            {
                throw new ApplicationException(string.Format("Index is corrupted or manifest is all tangled up. changing {0}: {1}/{2} replaced: {3}/{4}",
                        capabilityName, original_capability.Device.WurflData.Src.Src, original_capability.Device.Id, old_cap.Device.WurflData.Src.Src, old_cap.Device.Id));
            }

            runtime_patch_ref.NeedsSaving = true;

            return new_cap;
        }

        /// <summary>
        /// Creates a new device whose fallback is this one. Both the id and the user agent must be
        /// unused in the index, and the id must be absent from the patch document. The record goes
        /// into the patch named by this device's source file, and then PatchDevice and Resolve link
        /// it under this device.
        /// </summary>
        public WurflDeviceIndex Inherit(string deviceId, string userAgent, bool actualDeviceRoot)
        {
            WurflDeviceIndex d = index.GetDeviceById(deviceId);
            if (d != null) throw
                    new ArgumentException(string.Format("DeviceId '{0}' already in use", deviceId), "deviceId");

            WurflDeviceIndex da = index.GetDeviceByUa(userAgent);
            if (da != null) throw
                    new ArgumentException(string.Format("UserAgent '{0}' already in use", userAgent), "userAgent");

            // STEP 2: libertify: modify manifest & patches
            WurflRef runtime_patch_ref = device.WurflData.Src.PatchesRef;
            WurflAbstractBase patch = runtime_patch_ref.Data;
            WurflDevice wurfl_device = patch.Devices[deviceId];
            if (wurfl_device != null)
            {
                throw new ApplicationException(
                    string.Format("patch '{0}' already contains device '{1}' but not found in index?",
                       runtime_patch_ref.Src, deviceId));
            }

            wurfl_device = new WurflDevice();
            // Only "true" or null is stored. Null reads as false through Convert.ToBoolean.
            wurfl_device.ActualDeviceRoot = actualDeviceRoot ? "true" : null;
            wurfl_device.FallbackId = device.Id;
            wurfl_device.Id = deviceId;
            wurfl_device.UserAgent = userAgent;
            wurfl_device.WurflData = patch;

            patch.Devices.Add(wurfl_device);

            runtime_patch_ref.NeedsSaving = true;

            // STEP 3: pour into index
            d = index.PatchDevice(wurfl_device, patch);
            d.Resolve();

            return d;
        }

        /// <summary>
        /// Walks up the fallback chain to the first device whose root flag is true. The generic
        /// device, being its own fallback, ends the walk with null. A device without the flag needs
        /// Resolve to have run first, because the walk reads fallback.
        /// </summary>
        public WurflDeviceIndex ActualDeviceRoot
        {
            get
            {
                if (fallback == this) return null;
                if (Convert.ToBoolean(actualDeviceRoot)) return this;
                return fallback.ActualDeviceRoot;
            }
        }

        /// <summary>
        /// Updates both the in-memory flag and the patch record. A patch record created here
        /// carries no groups. bool.ToString stores "True" or "False", and Convert.ToBoolean reads
        /// these back.
        /// </summary>
        public void ChangeActualDeviceRoot(bool newActualDeviceRoot)
        {
            WurflRef runtime_patch_ref = device.WurflData.Src.PatchesRef;

            WurflAbstractBase patch = runtime_patch_ref.Data;
            WurflDevice wurfl_device = patch.Devices[device.Id];

            string f_s;
            if (wurfl_device == null)
            {
                wurfl_device = new WurflDevice();
                wurfl_device.FallbackId = device.FallbackId;
                wurfl_device.Id = device.Id;
                wurfl_device.UserAgent = device.UserAgent;
                wurfl_device.WurflData = patch;
                patch.Devices.Add(wurfl_device);
                f_s = "[new]";
                patchedBy.Add(wurfl_device);
            }
            else f_s = "[found]";

            // The old flag value is kept only for the debug log.
            string a_s = actualDeviceRoot;
            actualDeviceRoot = wurfl_device.ActualDeviceRoot = newActualDeviceRoot.ToString();

            logger.Debug(string.Format("{0}/{1}/@actual_device_root={2} -> {3}/{4}{5}/@actual_device_root={6}",
                device.WurflData.Src.Src, device.Id, a_s,
                patch.Src.Src, wurfl_device.Id, f_s, wurfl_device.ActualDeviceRoot));

            runtime_patch_ref.NeedsSaving = true;
        }


        /// <summary>
        /// Each capability in the record must already exist on this device and sit in the same
        /// group; otherwise WurflImportException is thrown. Capabilities before the failing one
        /// have already been set through Set.
        /// </summary>
        internal virtual void ImportPatch(WurflDevice deviceData)
        {
            if (deviceData.Group == null) return;
            foreach (WurflGroup pg in deviceData.Group)
            {
                if (pg.Capability == null) continue;
                foreach (WurflCapability pc in pg.Capability)
                {
                    WurflCapability d = this[pc.Name];

                    if (d == null)
                        throw new WurflImportException(
                            string.Format("Import failed: device {0} attempts to define a new capability {1}", deviceData.Id, pc.Name));

                    if (d.Group.Id != pg.Id)
                        throw new WurflImportException(
                            string.Format("Import failed: device {0} has capability {1} in group {2}, expected {3}", deviceData.Id, pc.Name, pg.Id, d.Group.Id));

                    Set(pc.Name, pc.Value);
                }
            }
        }
    }
}
