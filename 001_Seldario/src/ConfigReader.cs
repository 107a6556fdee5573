/*
 * Loads camera and tracker descriptions from two XML files under ./Config, reading float values
 * with the invariant culture so that "0.5" means the same under any locale. ReadCameraDesc maps
 * the child elements of each camera element onto a CaptureCameraDesc. ReadTrackerConfig fills five
 * out lists in a fixed order: tracker cameras, tracked devices, tracker proxies, marker bodies,
 * then Kalman filter descriptions. Each method puts all parsing inside one try block, so the first
 * exception reports a single error and stops reading, and the lists keep only what was added
 * before it. Element names that no branch matches are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Globalization;
using Tgex;
using Microsoft.Xna.Framework;

namespace Seldario
{
    public static class ConfigReader
    {
        /// <summary>
        /// Reads every camera element from the cameras file. Any exception, including a missing
        /// file or bad number, reports one error and yields the cameras parsed so far.
        /// </summary>
        static public List<CaptureCameraDesc> ReadCameraDesc()
        {
            // Created before the try block so the caller always gets a list, empty if the file
            // could not be loaded.
            List<CaptureCameraDesc> cameraDescList = new List<CaptureCameraDesc>();
            // Only the float parses below are given this format; the int.Parse calls use the
            // current culture.
            NumberFormatInfo ni = CultureInfo.InvariantCulture.NumberFormat;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external resources such as a DTD are not fetched while
                // loading.
                doc.XmlResolver = null;
                // The path is relative to the process's current working directory, not to the
                // executable.
                doc.Load("./Config/cameras.xml");
                // Matches camera elements at any depth, in document order, so nesting does not
                // matter.
                XmlNodeList modelNodeList = doc.GetElementsByTagName("camera");

                foreach (XmlNode modelNode in modelNodeList)
                {
                    CaptureCameraDesc cameraDesc = new CaptureCameraDesc();
                    // The id comes from the camera element's "model" attribute, while the model
                    // field below comes from a "model" child element. A missing attribute makes
                    // GetNamedItem return null, so the access throws and the catch reports the
                    // error.
                    cameraDesc.id = modelNode.Attributes.GetNamedItem("model").Value;

                    foreach (XmlNode cNode in modelNode.ChildNodes)
                    {
                        // Names are matched case-sensitively; comments, whitespace and unknown
                        // elements fall through, and any field whose element is absent keeps its
                        // default value.
                        switch (cNode.Name)
                        {
                            case "model":
                                cameraDesc.model = cNode.InnerText;
                                break;
                            case "sizeX":
                                cameraDesc.width = int.Parse(cNode.InnerText);
                                break;
                            case "sizeY":
                                cameraDesc.height = int.Parse(cNode.InnerText);
                                break;
                            case "pixelSize":
                                cameraDesc.pixelSize = float.Parse(cNode.InnerText, ni);
                                break;
                            case "focus_lenX":
                                cameraDesc.focalLengthX = float.Parse(cNode.InnerText, ni);
                                break;
                            case "focus_lenY":
                                cameraDesc.focalLengthY = float.Parse(cNode.InnerText, ni);
                                break;
                            case "PrincipalX":
                                cameraDesc.principalPointX = float.Parse(cNode.InnerText, ni);
                                break;
                            case "PrincipalY":
                                cameraDesc.principalPointY = float.Parse(cNode.InnerText, ni);
                                break;
                            // The four distortion elements map in order to k1, k2, p1 and p2.
                            case "Dist1":
                                cameraDesc.k1 = float.Parse(cNode.InnerText, ni);
                                break;
                            case "Dist2":
                                cameraDesc.k2 = float.Parse(cNode.InnerText, ni);
                                break;
                            case "Dist3":
                                cameraDesc.p1 = float.Parse(cNode.InnerText, ni);
                                break;
                            case "Dist4":
                                cameraDesc.p2 = float.Parse(cNode.InnerText, ni);
                                break;
                            case "ColorMode":
                                cameraDesc.SetColorMode(cNode.InnerText);
                                break;

                        }
                    }
                    // Set to false for every camera, whatever the XML holds.
                    cameraDesc.flipImage = false;
                    cameraDescList.Add(cameraDesc);
                }
            }
            catch (Exception)
            {
                ErrorHandler.Report("Error parsing camera config file!");
            }
            return cameraDescList;
        }

        /// <summary>
        /// Fills five lists from tracker.xml, one section after another; a failure in an earlier
        /// section means none of the later ones are read.
        /// </summary>
        static public void ReadTrackerConfig(out List<MarkerBodyDesc> markerDescList, out List<MarkerTrackerDesc> markerTrackerDescList, out List<TrackedDeviceDesc> trackedDeviceDescList, out List<TrackerProxyDesc> trackerProxyDescList, out List<DataFilterDesc> dataFilterDescList)
        {
            // The out lists are assigned before anything can throw, so the caller gets non-null
            // lists even when the file is missing.
            markerDescList = new List<MarkerBodyDesc>();
            markerTrackerDescList = new List<MarkerTrackerDesc>();
            trackedDeviceDescList = new List<TrackedDeviceDesc>();
            trackerProxyDescList = new List<TrackerProxyDesc>();
            dataFilterDescList = new List<DataFilterDesc>();
            NumberFormatInfo ni = CultureInfo.InvariantCulture.NumberFormat;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load("./Config/tracker.xml");
                XmlNodeList modelNodeList;

                #region TCamMarkerTracker
                // Every TrackerCam element must carry all eight attributes read below, or the
                // section ends at the first one missing.
                modelNodeList = doc.GetElementsByTagName("TrackerCam");
                foreach (XmlNode modelNode in modelNodeList)
                {
                    MarkerTrackerDesc markerTrackerDesc = new MarkerTrackerDesc();
                    markerTrackerDesc.Id = int.Parse(modelNode.Attributes.GetNamedItem("id").Value);
                    markerTrackerDesc.CameraModel = modelNode.Attributes.GetNamedItem("cameramodel").Value;
                    // Translation and rotation attribute strings are turned into vectors by
                    // ParseVector3.
                    markerTrackerDesc.Translation = modelNode.Attributes.GetNamedItem("translation").Value.ParseVector3();
                    markerTrackerDesc.Rotation = modelNode.Attributes.GetNamedItem("rotation").Value.ParseVector3();
                    markerTrackerDesc.Scale = float.Parse(modelNode.Attributes.GetNamedItem("scale").Value, ni);
                    markerTrackerDesc.XAxis = modelNode.Attributes.GetNamedItem("xAxis").Value;
                    markerTrackerDesc.YAxis = modelNode.Attributes.GetNamedItem("yAxis").Value;
                    markerTrackerDesc.ZAxis = modelNode.Attributes.GetNamedItem("zAxis").Value;
                    markerTrackerDescList.Add(markerTrackerDesc);
                }
                #endregion

                #region TrackedDevices
                modelNodeList = doc.GetElementsByTagName("TrackedDevice");
                foreach (XmlNode modelNode in modelNodeList)
                {
                    // The type attribute picks which subclass is built; the loop further down then
                    // fills the fields shared by both kinds.
                    string type = modelNode.Attributes.GetNamedItem("type").Value;
                    TrackedDeviceDesc trackedDeviceDesc = null;

                    if (type == "TCAM")
                    {
                        TrackedMarkerDesc tmarkerDesc = new TrackedMarkerDesc();
                        trackedDeviceDesc = tmarkerDesc;

                        // Only the subtype-specific children are read here; the same children are
                        // visited again in the shared loop, where these names fall through the
                        // switch.
                        foreach (XmlNode subnode in modelNode.ChildNodes)
                        {
                            if (subnode.Name == "MarkerBodyId")
                            {
                                tmarkerDesc.MarkerBodyId = int.Parse(subnode.InnerText);
                            }
                            else if (subnode.Name == "TCamId")
                            {
                                tmarkerDesc.TCamId = int.Parse(subnode.InnerText);
                            }
                        }
                    }
                    else if (type == "WiiMote")
                    {
                        // A WiiMote device takes only MarkerBodyId from its children.
                        TrackedWiiMoteDesc trackedWiiMoteDesc = new TrackedWiiMoteDesc();
                        trackedDeviceDesc = trackedWiiMoteDesc;

                        foreach (XmlNode subnode in modelNode.ChildNodes)
                        {
                            if (subnode.Name == "MarkerBodyId")
                            {
                                trackedWiiMoteDesc.MarkerBodyId = int.Parse(subnode.InnerText);
                            }
                        }
                    }

                    // Second pass over the same children, filling the fields that both device
                    // kinds share.
                    foreach (XmlNode subnode in modelNode.ChildNodes)
                    {
                        switch (subnode.Name)
                        {
                            case "LocalTranslation":
                                trackedDeviceDesc.LocalTranslation = subnode.InnerText.ParseVector3();
                                break;
                            case "LocalRotation":
                                trackedDeviceDesc.LocalRotation = subnode.InnerText.ParseVector3();
                                break;
                            case "WorldTranslation":
                                trackedDeviceDesc.WorldTranslation = subnode.InnerText.ParseVector3();
                                break;
                            case "WorldRotation":
                                trackedDeviceDesc.WorldRotation = subnode.InnerText.ParseVector3();
                                break;
                            case "RotationFilterId":
                                trackedDeviceDesc.RotationFilterId = int.Parse(subnode.InnerText);
                                break;
                            case "TranslationFilterId":
                                trackedDeviceDesc.TranslationFilterId = int.Parse(subnode.InnerText);
                                break;
                            case "ReverseTranslation":
                                // The text "true,false,true" sets the three flags to true, false,
                                // true. Only the first three values are used; fewer than three
                                // throws, and that ends parsing.
                                string[] reverseTranslationValues = subnode.InnerText.Split(new char[] { ',' });
                                for (int i = 0; i < 3; i++)
                                {
                                    trackedDeviceDesc.ReverseTranslation[i] = bool.Parse(reverseTranslationValues[i]);
                                }
                                break;
                            case "ReverseRotation":
                                // Same three-value rule as ReverseTranslation.
                                string[] reverseRotationValues = subnode.InnerText.Split(new char[] { ',' });
                                for (int i = 0; i < 3; i++)
                                {
                                    trackedDeviceDesc.ReverseRotation[i] = bool.Parse(reverseRotationValues[i]);
                                }
                                break;
                            case "TrackerCamId":
                                trackedDeviceDesc.TrackerCamId = int.Parse(subnode.InnerText);
                                break;

                        }
                    }
                    // Id and the two has-flags come from attributes and are set after the children
                    // have been read.
                    trackedDeviceDesc.Id = int.Parse(modelNode.Attributes.GetNamedItem("id").Value);
                    trackedDeviceDesc.HasTranslation = bool.Parse(modelNode.Attributes.GetNamedItem("translation").Value);
                    trackedDeviceDesc.HasRotation = bool.Parse(modelNode.Attributes.GetNamedItem("rotation").Value);
                    trackedDeviceDescList.Add(trackedDeviceDesc);
                }

                #endregion

                #region TrackerProxy
                modelNodeList = doc.GetElementsByTagName("TrackerProxy");
                foreach (XmlNode modelNode in modelNodeList)
                {
                    TrackerProxyDesc trackerProxyDesc = new TrackerProxyDesc();
                    // A proxy has an id and two id lists, each filled from comma-separated text.
                    trackerProxyDesc.Id = int.Parse(modelNode.Attributes.GetNamedItem("id").Value);
                    foreach (XmlNode subnode in modelNode.ChildNodes)
                    {
                        if (subnode.Name == "TranslationDeviceIds")
                        {
                            // "1, 2, 3" adds 1, 2 and 3, since int.Parse accepts surrounding
                            // spaces. Empty text splits into one empty string, which int.Parse
                            // rejects.
                            string[] ids = subnode.InnerText.Split(new char[] { ',' });
                            for (int i = 0; i < ids.Count(); i++)
                            {
                                trackerProxyDesc.TranslationDeviceIds.Add(int.Parse(ids[i]));
                            }
                        }
                        else if (subnode.Name == "RotationDeviceIds")
                        {
                            // Same parsing as TranslationDeviceIds, into the rotation list.
                            string[] ids = subnode.InnerText.Split(new char[] { ',' });
                            for (int i = 0; i < ids.Count(); i++)
                            {
                                trackerProxyDesc.RotationDeviceIds.Add(int.Parse(ids[i]));
                            }
                        }
                    }
                    trackerProxyDescList.Add(trackerProxyDesc);
                }
                #endregion

                #region MarkerBodies
                // Only the children of the first MarkerBody element are read.
                XmlNodeList markerNodes = doc.GetElementsByTagName("MarkerBody")[0].ChildNodes;
                // Reused for each child; each branch below assigns a fresh object before any field
                // is set.
                MarkerBodyDesc markerBodyDesc = null;
                // Child nodes other than the two body kinds, such as comments, are skipped.
                foreach (XmlNode markerNode in markerNodes)
                {
                    // type TCam
                    if (markerNode.Name == "TCamMarkerBody")
                    {
                        // A TCam body adds three float attributes to the common fields set after
                        // the branch.
                        markerBodyDesc = new TCamMarkerBodyDesc()
                        {
                            IdMarker = float.Parse(markerNode.Attributes.GetNamedItem("idMarker").Value, ni),
                            CrossPoint = float.Parse(markerNode.Attributes.GetNamedItem("crossPoint").Value, ni),
                            BarLength = float.Parse(markerNode.Attributes.GetNamedItem("barLength").Value, ni),
                        };
                    }
                    // type WiiMote
                    else if (markerNode.Name == "WiiMarkerBody")
                    {
                        // A Wii body is a plain MarkerBodyDesc that carries only the common
                        // fields.
                        markerBodyDesc = new MarkerBodyDesc();
                    }
                    else
                    {
                        continue;
                    }

                    markerBodyDesc.Name = markerNode.Attributes.GetNamedItem("name").Value;
                    markerBodyDesc.Id = int.Parse(markerNode.Attributes.GetNamedItem("id").Value);
                    markerBodyDesc.NearClip = float.Parse(markerNode.Attributes.GetNamedItem("nearClip").Value, ni);
                    markerBodyDesc.FarClip = float.Parse(markerNode.Attributes.GetNamedItem("farClip").Value, ni);

                    Vector3 translation = markerNode.Attributes.GetNamedItem("translation").Value.ParseVector3();
                    Vector3 rotation = markerNode.Attributes.GetNamedItem("rotation").Value.ParseVector3();
                    // The angles go in as yaw = Y, pitch = X, roll = Z, in radians. With XNA's
                    // row-vector order each point is rotated first, then translated: with zero
                    // rotation and translation (1, 0, 0), the point (0, 0, 1) becomes (1, 0, 1).
                    Matrix worldMatrix = Matrix.CreateFromYawPitchRoll(rotation.Y, rotation.X, rotation.Z) * Matrix.CreateTranslation(translation);
                    foreach (XmlNode modelNode in markerNode.ChildNodes)
                    {
                        if (modelNode.Name == "point3d")
                        {
                            Vector3 pos = new Vector3();
                            // Each point3d value is parsed through the Vector3 created above and
                            // moved into world space with the body's matrix before it is stored.
                            pos = Vector3.Transform(pos.TryParse(modelNode.Attributes.GetNamedItem("value").Value), worldMatrix);
                            markerBodyDesc.WorldMarker.Add(pos);
                        }
                    }

                    // The body is added even when it has no point3d children, leaving WorldMarker
                    // empty.
                    markerDescList.Add(markerBodyDesc);
                }
                #endregion

                #region DataFilter
                // Only the first Datafilter element is read, and only its Kalman children produce
                // descriptions.
                XmlNodeList dataFilterNodes = doc.GetElementsByTagName("Datafilter")[0].ChildNodes;
                DataFilterDesc dataFilter = null;
                foreach (XmlNode dfilterNode in dataFilterNodes)
                {
                    if (dfilterNode.Name == "Kalman")
                    {
                        KalmanFilterDesc kalmanFilter = new KalmanFilterDesc();
                        string[] aArr = dfilterNode.Attributes.GetNamedItem("A").Value.Split(new char[] { ',' });
                        // A holds the first four comma-separated values of the A attribute; fewer
                        // than four throws and ends parsing.
                        for (int i = 0; i < 4; i++)
                            kalmanFilter.A[i] = float.Parse(aArr[i], ni);

                        kalmanFilter.measurement_noise_cov = float.Parse(dfilterNode.Attributes.GetNamedItem("measurement_noise_cov").Value, ni);
                        kalmanFilter.process_noise_cov_1 = float.Parse(dfilterNode.Attributes.GetNamedItem("process_noise_cov_1").Value, ni);
                        kalmanFilter.process_noise_cov_2 = float.Parse(dfilterNode.Attributes.GetNamedItem("process_noise_cov_2").Value, ni);
                        // The id and class attributes are set through the base type, after the
                        // Kalman-specific values.
                        dataFilter = kalmanFilter;
                        dataFilter.id = int.Parse(dfilterNode.Attributes.GetNamedItem("id").Value);
                        dataFilter.className = dfilterNode.Attributes.GetNamedItem("class").Value;
                        dataFilterDescList.Add(dataFilter);
                    }
                }
                #endregion
            }
            catch (Exception)
            {
                // A single message covers a failure in any section, so it does not say which
                // element was at fault.
                ErrorHandler.Report("Error parsing tracker config file!");
            }


        }

    }
}
