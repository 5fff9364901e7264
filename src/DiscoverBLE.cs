using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Windows.Devices.Enumeration;

namespace SynoZa
{
    internal partial class Discover
    {
        private DeviceWatcher deviceWatcher;
        ObservableCollection<DeviceInformation> KnownDevices = new ObservableCollection<DeviceInformation>();
        List<DeviceInformation> UnknownDevices = new List<DeviceInformation>();
        /// <summary>
        /// Auto-reset: each Set releases exactly one WaitOne, then the event closes again.
        /// </summary>
        AutoResetEvent WaitForEnumerationCompleted = new AutoResetEvent(false);
        AutoResetEvent WaitForDeviceWatcherStopped = new AutoResetEvent(false);
        private string deviceName;
        private bool cancel;

        /// <summary>
        /// Initializes a new search with empty lists and no watcher.
        /// </summary>
        public Discover()
        {
            KnownDevices = new ObservableCollection<DeviceInformation>();
            UnknownDevices = new List<DeviceInformation>();
            deviceWatcher = null;
            WaitForEnumerationCompleted = new AutoResetEvent(false);
            WaitForDeviceWatcherStopped = new AutoResetEvent(false);
            deviceName = "";
            cancel = false;
        }

        /// <summary>
        /// Stores the name prefix before the watcher starts, because the handlers read deviceName
        /// as soon as events arrive. Does nothing once SearchingAbort has set cancel.
        /// </summary>
        public void EnumerateBLEDevices(string DeviceNameToFind, bool PairedDevice = false)
        {
            deviceName = DeviceNameToFind;
            if (!cancel)
            {
                // Start the watcher for Bluetooth LE enumeration
                // Windows.Devices.Enumeration.DeviceWatcher.EnumerationCompleted and Windows.Devices.Enumeration.DeviceWatcher.Stopped
                // event should be hooked up before Windows.Devices.Enumeration.DeviceWatcher.Start is invoked
                StartBleDeviceWatcher(PairedDevice);
            }
        }
        /// <summary>
        /// Blocks the calling thread until the enumeration-completed signal arrives; it has no
        /// timeout. The returned collection is a copy taken under the lock, so watcher events
        /// that still arrive afterwards do not change it.
        /// </summary>
        public ObservableCollection<DeviceInformation> WaitForEnumerationBLECompleted()
        {
            WaitForEnumerationCompleted.WaitOne();

            lock (this)
            {
                foreach (DeviceInformation s in KnownDevices)
                {
                    Console.WriteLine(String.Format("Found {0}{1}", s.Id, s.Name));
                }
                return new ObservableCollection<DeviceInformation>(KnownDevices);
            }
        }
        /// <summary>
        /// cancel is never reset, so after an abort this instance never starts a watcher again.
        /// </summary>
        public void SearchingAbort()
        {
            cancel = true;
            StopBleDeviceWatcher();
        }

        private void StartBleDeviceWatcher(bool PairedDevice = false)
        {
            // Additional properties we would like about the device.
            // Property strings are documented here https://msdn.microsoft.com/en-us/library/windows/desktop/ff521659(v=vs.85).aspx
            string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.Bluetooth.Le.IsConnectable" };

            // BT_Code: Example showing paired and non-paired in a single query.
            string aqsAllBluetoothLEDevices;
            // Paired mode: paired devices, or entries found without a new radio inquiry.
            // Otherwise: unpaired devices, or entries found by an active inquiry.
            if (PairedDevice == true)
            {
                aqsAllBluetoothLEDevices = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\") AND "
                    + "(System.Devices.Aep.IsPaired:= System.StructuredQueryType.Boolean#True OR System.Devices.Aep.Bluetooth.IssueInquiry:= System.StructuredQueryType.Boolean#False)";
            }
            else
            {
                aqsAllBluetoothLEDevices = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\") AND "
                    + "(System.Devices.Aep.IsPaired:= System.StructuredQueryType.Boolean#False OR System.Devices.Aep.Bluetooth.IssueInquiry:= System.StructuredQueryType.Boolean#True)";
            }
            // BT_Code: Example used with DeviceInformation.CreateWatcher() that searches over all of the unpaired LE devices.
            deviceWatcher =
                    DeviceInformation.CreateWatcher(
                            aqsAllBluetoothLEDevices,
                            requestedProperties,
                            DeviceInformationKind.AssociationEndpoint);

            // Register event handlers before starting the watcher.
            deviceWatcher.Added += DeviceWatcher_Added;
            // Updated and Removed are subscribed even though only Added and EnumerationCompleted
            // are needed for the result, so that devices can change lists or disappear during the
            // scan.
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;
            deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            deviceWatcher.Stopped += DeviceWatcher_Stopped;

            // Clear any previous devices from our view.
            KnownDevices.Clear();

            // Start the watcher.
            deviceWatcher.Start();
        }
        /// <summary>
        /// Linear search by Id; the lists stay small, so this costs little under the lock.
        /// </summary>
        private DeviceInformation FindKnownDevices(string id)
        {
            foreach (DeviceInformation device in KnownDevices)
            {
                if (device.Id == id)
                {
                    return device;
                }
            }

            return null;
        }
        private DeviceInformation FindUnknownDevices(string id)
        {
            foreach (DeviceInformation device in UnknownDevices)
            {
                if (device.Id == id)
                {
                    return device;
                }
            }

            return null;
        }
        /// <summary>
        /// Ordinal prefix match: case-sensitive, culture-independent. An empty deviceName matches
        /// every named device; unnamed devices never match.
        /// </summary>
        private bool NomRetenu(string nom)
        {
            return !String.IsNullOrEmpty(nom) && nom.StartsWith(deviceName, StringComparison.Ordinal);
        }
        /// <summary>
        /// Appelé quand un dispositif Bluetooth a été trouvé sur ce PC
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="deviceInfo"></param>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            // Added, Updated and Removed can arrive on different threads; the lock keeps both
            // lists consistent with each other.
            lock (this)
            {
                // Protect against race condition if the task runs after the app stopped the deviceWatcher.
                if (sender == deviceWatcher)
                {
                    // Generally added events should only happen only for new devices, 
                    // but we can get duplicates under certain situations.
                    if (FindKnownDevices(deviceInfo.Id) == null)
                    {
                        // Devices that are not yet named can be named later by an update, so they
                        // are kept in UnknownDevices instead of being dropped.
                        if (NomRetenu(deviceInfo.Name))
                        {
                            Console.WriteLine(String.Format("Known added {0}:{1}", deviceInfo.Id, deviceInfo.Name));
                            KnownDevices.Add(deviceInfo);
                        }
                        else
                        {
                            Console.WriteLine(String.Format("Unknown added {0}:{1}", deviceInfo.Id, deviceInfo.Name));
                            UnknownDevices.Add(deviceInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appele quand les informations sur un dispositif change. Si on trouve son nom, il passe dans les "known".
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="deviceInfoUpdate"></param>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            // Same lock as Added, so a device cannot be moved between lists while it is being
            // added.
            lock (this)
            {
                // Protect against race condition if the task runs after the app stopped the deviceWatcher.
                if (sender == deviceWatcher)
                {
                    // Update merges only the changed properties into the stored DeviceInformation,
                    // so that object must be kept rather than replaced.
                    DeviceInformation device = FindKnownDevices(deviceInfoUpdate.Id);

                    if (device != null)
                    {
                        // Device is in the Known list. Update it.
                        device.Update(deviceInfoUpdate);
                    }
                    else
                    {
                        device = FindUnknownDevices(deviceInfoUpdate.Id);

                        if (device != null)
                        {
                            device.Update(deviceInfoUpdate);
                            // If the device has been updated with an id, move it to the Known devices collection.
                            if (NomRetenu(device.Name))
                            {
                                // The device goes into KnownDevices before leaving UnknownDevices,
                                // so at no point is it missing from both lists.
                                Console.WriteLine(String.Format("Known added {0}{1}", device.Id, device.Name));
                                KnownDevices.Add(device);

                                Console.WriteLine(String.Format("Unknown removed {0}{1}", device.Id, device.Name));
                                UnknownDevices.Remove(device);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appelé quand le dispositif n'est plus actif
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="deviceInfoUpdate"></param>
        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            // The lock is taken before the sender check, so a removal cannot interleave with an
            // Added or Updated that moves the same device.
            lock (this)
            {
                Console.WriteLine(String.Format("Removed {0}{1}", deviceInfoUpdate.Id, ""));

                // Protect against race condition if the task runs after the app stopped the deviceWatcher.
                if (sender == deviceWatcher)
                {
                    // Find the corresponding DeviceInformation in the collection and remove it
                    DeviceInformation device = FindKnownDevices(deviceInfoUpdate.Id);
                    if (device != null)
                    {
                        Console.WriteLine(String.Format("Known removed {0}{1}", device.Id, device.Name));
                        KnownDevices.Remove(device);
                    }

                    // Both lists are checked, not else-if, so any duplicate Id is removed from
                    // either.
                    device = FindUnknownDevices(deviceInfoUpdate.Id);

                    if (device != null)
                    {
                        Console.WriteLine(String.Format("Unknown removed {0}{1}", device.Id, device.Name));
                        UnknownDevices.Remove(device);
                    }
                }
            }
        }

        /// <summary>
        /// Arrête l'observateur courant et libère une attente de WaitForEnumerationBLECompleted.
        /// </summary>
        private void StopBleDeviceWatcher()
        {
            DeviceWatcher watcher = deviceWatcher;
            if (watcher != null)
            {
                try { watcher.Stop(); }
                catch (InvalidOperationException) { /* observateur deja arrete */ }
            }
            WaitForEnumerationCompleted.Set();
        }

        /// <summary>
        /// Appelé quand l'énumération est terminée : libère WaitForEnumerationBLECompleted.
        /// </summary>
        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, Object e)
        {
            if (sender == deviceWatcher)
            {
                Console.WriteLine("DeviceWatcher_EnumerationCompleted.");
                WaitForEnumerationCompleted.Set();
            }
        }

        /// <summary>
        /// Not locked: it only signals the event, and the sender check drops a Stopped event from
        /// an older watcher.
        /// </summary>
        private void DeviceWatcher_Stopped(DeviceWatcher sender, Object e)
        {
            if (sender == deviceWatcher)
            {
                //Signale a "WaitForDeviceWatcherStopped" que l'appareil a s'est arrete
                Console.WriteLine("DeviceWatcher_Stopped. No longer watching for devices.");
                WaitForDeviceWatcherStopped.Set(); 
            }
        }
    }
}
