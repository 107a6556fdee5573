/*
 * Every tracked device is built from configuration and driven through one shared instance.
 * Initialize reads the config and creates one tracker per tracker description, keyed by Id. It
 * then builds one device per device description, wiring in its tracker, marker body, three
 * transforms and reflection-created per-axis filters. Last, it groups devices into proxies by id.
 * StartTracking, Update and StopTracking fan out to the devices in list order. The getters return
 * the last computed poses. Initialize must run first, and a second call appends the devices and
 * proxies again.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
//---------------------------------------------------------------------------
namespace Seldario
{
    public class TrackerManager
    {
        /// <summary>
        /// The static constructor creates this, so Instance is set from its first access.
        /// </summary>
        private static readonly TrackerManager instance;

        protected List<TrackedDevice> m_TrackedDeviceList = new List<TrackedDevice>();

        protected List<TrackerProxy> m_TrackerProxies = new List<TrackerProxy>();

        public List<TrackedDevice> TrackedDeviceList
        {
            get {
                return m_TrackedDeviceList;
            }
            set {
                m_TrackedDeviceList = value;
            }
        }

        public List<TrackerProxy> TrackerProxies
        {
            get {
                return m_TrackerProxies;
            }
            set {
                m_TrackerProxies = value;
            }
        }

        public static TrackerManager Instance
        {
            get {
                return instance;
            }
        }

        static TrackerManager()
        {
            instance = new TrackerManager();
        }

        private TrackerManager() {
        }

        public void Initialize() {
            List<MarkerBodyDesc> markerBodyDescList;
            List<MarkerTrackerDesc> trackerDescList;
            Dictionary<int, IMarkerTracker> trackerDictionary = new Dictionary<int, IMarkerTracker>();

            List<TrackerProxyDesc> trackerProxyDescList;
            List<TrackedDeviceDesc> trackedDeviceDescList;
            List<DataFilterDesc> dataFilterDescList;
            ConfigReader.ReadTrackerConfig(out markerBodyDescList, out trackerDescList, out trackedDeviceDescList, out trackerProxyDescList, out dataFilterDescList);

            //create marker tracker instance
            foreach (MarkerTrackerDesc trackerDesc in trackerDescList) {
                // Only the exact model "Wiimote" selects the WiiMote tracker; any other model,
                // null included, gets a TCam tracker. Dictionary.Add throws on a repeated tracker
                // Id.
                if (trackerDesc.CameraModel == "Wiimote") {
                    WiiMoteTracker wiiMoteDevice = new WiiMoteTracker();
                    wiiMoteDevice.Initialize(trackerDesc);
                    trackerDictionary.Add(trackerDesc.Id, wiiMoteDevice);
                } else {
                    TCamTracker tcamDevice = new TCamTracker();
                    tcamDevice.Initialize(trackerDesc);
                    trackerDictionary.Add(trackerDesc.Id, tcamDevice);
                }
            }

            //create tracked device instance
            foreach (TrackedDeviceDesc tdd in trackedDeviceDescList) {
                TrackedDevice trackedDevice = null;
                // A description of neither subclass leaves trackedDevice null, and setting its Id
                // below then throws.
                if (tdd is TrackedMarkerDesc) {
                    var trackedMarker = new TrackedMarker();
                    trackedDevice = trackedMarker;
                    TrackedMarkerDesc tmd = (TrackedMarkerDesc)tdd;
                    // A missing body id passes null to SetMarkerBody, while a body stored as the
                    // base type makes this cast throw.
                    var markerBodyDesc = (TCamMarkerBodyDesc)markerBodyDescList.Find(desc => desc.Id == tmd.MarkerBodyId);
                    trackedMarker.Initialize();
                    // The indexer throws if TrackerCamId has no tracker, and the cast throws if
                    // that id names a WiiMote tracker.
                    var trackerCamDevice = (TCamTracker)trackerDictionary[tdd.TrackerCamId];
                    trackedMarker.SetTracker(trackerCamDevice);
                    trackedMarker.SetMarkerBody(markerBodyDesc);
                } else if (tdd is TrackedWiiMoteDesc) {
                    var trackedWiiMote = new TrackedWiiMote();
                    trackedDevice = trackedWiiMote;
                    TrackedWiiMoteDesc twd = (TrackedWiiMoteDesc)tdd;
                    var markerBodyDesc = markerBodyDescList.Find(desc => desc.Id == twd.MarkerBodyId);
                    trackedWiiMote.Initialize();
                    var wiiMoteTracker = (WiiMoteTracker)trackerDictionary[tdd.TrackerCamId];
                    trackedWiiMote.SetTracker(wiiMoteTracker);
                    trackedWiiMote.SetMarkerBody(markerBodyDesc);
                }

                // The parent tracker description supplies the Scale for all three translations,
                // plus the tracker's own pose; rotations are not scaled. For example, Scale 0.01
                // turns a configured translation (100, 0, 50) into (1, 0, 0.5).
                var parentDesc = trackerDescList.Find(m => m.Id == tdd.TrackerCamId);
                trackedDevice.Id = tdd.Id;
                trackedDevice.SetReverseAxis(tdd.ReverseTranslation, tdd.ReverseRotation);
                // Each matrix applies rotation before translation, with vector X, Y and Z passed
                // as pitch, yaw and roll.
                trackedDevice.DeviceLocalTransform = Matrix.CreateFromYawPitchRoll(tdd.LocalRotation.Y, tdd.LocalRotation.X, tdd.LocalRotation.Z)
                * Matrix.CreateTranslation(tdd.LocalTranslation * parentDesc.Scale);

                trackedDevice.DeviceWorldTransform = Matrix.CreateFromYawPitchRoll(tdd.WorldRotation.Y, tdd.WorldRotation.X, tdd.WorldRotation.Z)
                * Matrix.CreateTranslation(tdd.WorldTranslation * parentDesc.Scale);

                trackedDevice.TrackerWorldTransform = Matrix.CreateFromYawPitchRoll(parentDesc.Rotation.Y, parentDesc.Rotation.X, parentDesc.Rotation.Z)
                * Matrix.CreateTranslation(parentDesc.Translation * parentDesc.Scale);


                //create filter instances;
                var filterDesc = dataFilterDescList.Find(d => d.id == tdd.TranslationFilterId);

                // The filter class is resolved by name inside the Seldario namespace. If no filter has
                // this id, filterDesc is null and className throws; an unknown class name skips
                // the filter, and Filter() later throws on the null slots.
                var type = System.Type.GetType("Seldario." + filterDesc.className);
                if (type != null) {
                    IDataFilter[] filterInstances = new IDataFilter[3];

                    for (int i = 0; i < 3; i++) {
                        // Each axis gets its own instance built from the same description, so no
                        // two axes share a filter object.
                        filterInstances[i] = (IDataFilter)System.Activator.CreateInstance(type);
                        filterInstances[i].SetFilterDesc(filterDesc);
                    }


                    trackedDevice.SetTranslationFilter(filterInstances[0], filterInstances[1], filterInstances[2]);
                }

                filterDesc = dataFilterDescList.Find(d => d.id == tdd.RotationFilterId);

                // Rotation filters are resolved the same way, and may use a different description
                // from translation.
                type = System.Type.GetType("Seldario." + filterDesc.className);
                if (type != null) {
                    IDataFilter[] filterInstances = new IDataFilter[3];

                    for (int i = 0; i < 3; i++) {
                        filterInstances[i] = (IDataFilter)System.Activator.CreateInstance(type);
                        filterInstances[i].SetFilterDesc(filterDesc);
                    }

                    trackedDevice.SetRotationFilter(filterInstances[0], filterInstances[1], filterInstances[2]);
                }

                m_TrackedDeviceList.Add(trackedDevice);
            }

            foreach (TrackerProxyDesc desc in trackerProxyDescList) {
                var proxy = new TrackerProxy();
                proxy.Id = desc.Id;
                foreach (int translationId in desc.TranslationDeviceIds) {
                    // Devices are looked up by Id, so an unknown id adds null to the proxy's list.
                    proxy.TranslationDevices.Add(m_TrackedDeviceList.Find(d => d.Id == translationId));
                }

                foreach (int rotationId in desc.RotationDeviceIds) {
                    proxy.RotationDevices.Add(m_TrackedDeviceList.Find(d => d.Id == rotationId));
                }

                m_TrackerProxies.Add(proxy);
            }
        }

        public void StartTracking() {
            TrackedDeviceList.ForEach(device => device.StartTracking());
        }

        public void StopTracking() {
            TrackedDeviceList.ForEach(device => device.StopTracking());
        }

        public void Update() {
            // Update should run each frame after StartTracking; devices that are not tracking
            // return with their pose unchanged.
            TrackedDeviceList.ForEach(device => device.Update());
        }

        /// <summary>
        /// The matrix is built from the device's last decomposed rotation and translation; an
        /// unknown id leaves device null and throws.
        /// </summary>
        public Matrix GetDeviceTransform(int deviceId) {
            TrackedDevice device = m_TrackedDeviceList.Find(d => d.Id == deviceId);
            return Matrix.CreateFromQuaternion(device.Rotation) * Matrix.CreateTranslation(device.Translation);
        }

        public Vector3 GetDeviceTranslation(int deviceId) {
            TrackedDevice device = m_TrackedDeviceList.Find(d => d.Id == deviceId);
            return device.Translation;
        }

        public Matrix GetProxyTransform(int proxyId) {
            TrackerProxy tracker = m_TrackerProxies.Find(p => p.Id == proxyId);
            // The result comes wholly from TrackerProxy.GetTransform; an unknown proxy id leaves
            // tracker null and throws.
            Matrix resMat = tracker.GetTransform();
            return resMat;
        }
    }
}
