/*
 * Marker body configuration is held as mutable property bags. The base description has an id, a
 * name, clip distances and a list of marker positions. The derived variant adds bar and id-point
 * measurements and recognition flags. TrackerManager finds these by Id in the list that
 * ConfigReader fills, and casts the match to the derived type when it builds a marked device.
 * Neither class computes anything: every property reads or writes its backing field directly.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
//---------------------------------------------------------------------------
namespace Seldario
{
    public class MarkerBodyDesc
    {
        private int m_Id;
        protected string m_Name;
        protected float m_NearClip;
        protected float m_FarClip;

        /// <summary>
        /// The list starts empty, so callers can add points without a null check. The getter
        /// returns this same instance, so additions made through it reach every holder, and the
        /// setter swaps in a whole new list.
        /// </summary>
        protected List<Vector3> m_WorldMarker = new List<Vector3>();

        public List<Vector3> WorldMarker {
            get {
                return m_WorldMarker;
            }
            set {
                m_WorldMarker = value;
            }
        }

        /// <summary>
        /// TrackerManager matches this against MarkerBodyId. Nothing here makes ids unique, and
        /// List.Find returns the first match.
        /// </summary>
        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        public string Name {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public float NearClip {
            get {
                return m_NearClip;
            }
            set {
                m_NearClip = value;
            }
        }

        public float FarClip {
            get {
                return m_FarClip;
            }
            set {
                m_FarClip = value;
            }
        }
    }

    /// <summary>
    /// The body found for a TrackedMarkerDesc is cast to this type, so such bodies must be
    /// configured as this subclass, or the cast throws.
    /// </summary>
    public class TCamMarkerBodyDesc : MarkerBodyDesc
    {

        protected float m_BarLength;
        protected float m_IdMarker;
        protected float m_CrossPoint;
        protected bool m_BarRecognized;
        protected Vector2 m_StartLinePoint;
        protected Vector2 m_EndLinePoint;
        protected Vector2 m_IdPoint;
        protected bool m_MarkerRecognized;

        public float BarLength {
            get {
                return m_BarLength;
            }
            set {
                m_BarLength = value;
            }
        }

        public float IdMarker {
            get {
                return m_IdMarker;
            }
            set {
                m_IdMarker = value;
            }
        }

        public float CrossPoint {
            get {
                return m_CrossPoint;
            }
            set {
                m_CrossPoint = value;
            }
        }

        public bool BarRecognized {
            get {
                return m_BarRecognized;
            }
            set {
                m_BarRecognized = value;
            }
        }

        public Vector2 StartLinePoint {
            get {
                return m_StartLinePoint;
            }
            set {
                m_StartLinePoint = value;
            }
        }

        public Vector2 EndLinePoint {
            get {
                return m_EndLinePoint;
            }
            set {
                m_EndLinePoint = value;
            }
        }

        public Vector2 IdPoint {
            get {
                return m_IdPoint;
            }
            set {
                m_IdPoint = value;
            }
        }

        public bool MarkerRecognized {
            get {
                return m_MarkerRecognized;
            }
            set {
                m_MarkerRecognized = value;
            }
        }
    }
}
