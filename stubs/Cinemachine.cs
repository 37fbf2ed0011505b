// Stand-in for Cinemachine's confiner: keeps the camera inside a bounding volume.
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineConfiner : MonoBehaviour
    {
        public Collider m_BoundingVolume;
    }
}
