using Unity.AI.Navigation;
using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// A NavMeshLink that an agent crawls through instead of jumping. The link's start point is
    /// the hole's mouth; its end point is either the far side of the hole, or, for a hole that
    /// leads to a safe space, the safe space position given by AIManager through SetupHole.
    /// </summary>
    [RequireComponent(typeof(NavMeshLink))]
    public class NavMeshLinkHole : MonoBehaviour
    {
        [SerializeField] private bool linkToSafeSpace;
        [SerializeField] private Transform startHoleAnimationTarget;
        [SerializeField] private Transform endHoleAnimationTarget;
        [SerializeField] private Transform startHoleVFXPoint;

        private NavMeshLink holeLink;
        private bool hasSafeSpace;

        public NavMeshLink HoleLink
        {
            get
            {
                if (!holeLink)
                    holeLink = GetComponent<NavMeshLink>();
                return holeLink;
            }
        }

        /// <summary>
        /// A hole needs its link; a hole to a safe space also needs a safe space to have been set up.
        /// </summary>
        public bool IsValid => HoleLink && (!linkToSafeSpace || hasSafeSpace);

        public bool IsLinkToSafeSpace => linkToSafeSpace;

        public Vector3 StartPoint => GetStartPoint();

        /// <summary>
        /// Where the agent slides to when entering at the start point; the start point when unset.
        /// </summary>
        public Vector3 StartHoleAnimationTargetPosition => startHoleAnimationTarget ? startHoleAnimationTarget.position : GetStartPoint();

        /// <summary>
        /// Where the agent slides to when entering at the end point; the end point when unset.
        /// </summary>
        public Vector3 EndHoleAnimationTargetPosition => endHoleAnimationTarget ? endHoleAnimationTarget.position : GetEndPoint();

        public Vector3 StartHoleVFXPosition => startHoleVFXPoint ? startHoleVFXPoint.position : StartHoleAnimationTargetPosition;

        public Vector3 GetStartPoint()
        {
            return transform.TransformPoint(HoleLink.startPoint);
        }

        public Vector3 GetEndPoint()
        {
            return transform.TransformPoint(HoleLink.endPoint);
        }

        /// <summary>
        /// Points the far end of a safe space hole at the safe space. Holes that are not linked to a
        /// safe space keep their own end point.
        /// </summary>
        public void SetupHole(Vector3 safeSpacePosition)
        {
            if (!linkToSafeSpace || !HoleLink) return;

            HoleLink.endPoint = transform.InverseTransformPoint(safeSpacePosition);
            hasSafeSpace = true;
        }
    }
}
