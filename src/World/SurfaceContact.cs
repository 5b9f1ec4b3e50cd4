/*
 * Describes one contact with a surface: its collider, surface type, point, normal, distance and
 * triangle index, plus a contact type and flags. It can be built from a collider alone, with the
 * surface type looked up or passed in, or from a raycast hit. Apply refreshes an existing value
 * from a new hit.
 */
using UnityEngine;

namespace Elnevel.World
{
    public struct SurfaceContact
    {
        public SurfaceTypes surfaceType;
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;        
        public SurfaceContactTypes contactType;
        public SurfaceContactFlags contactFlags;
        public int triangleIndex;

        /// <summary>
        /// With no hit, the point and normal come from the collider's transform position and
        /// forward axis, and distance and triangle index are zero.
        /// </summary>
        public SurfaceContact(Collider collider, SurfaceContactTypes contactType)
        {
            this.collider = collider;
            this.contactType = contactType;
            this.contactFlags = SurfaceContactFlags.All;
            this.distance = 0f;
            this.triangleIndex = 0;

            surfaceType = SurfaceLookup.GetSurfaceType(collider);
            point = collider.transform.position;
            normal = collider.transform.forward;
        }

        public SurfaceContact(Collider collider, SurfaceTypes surfaceType, SurfaceContactTypes contactType)
        {
            this.collider = collider;
            this.surfaceType = surfaceType;
            this.contactType = contactType;
            this.contactFlags = SurfaceContactFlags.All;
            this.distance = 0f;
            this.triangleIndex = 0;

            point = collider.transform.position;
            normal = collider.transform.forward;
        }

        public SurfaceContact(RaycastHit hit, SurfaceContactTypes contactType)
        {
            this.collider = hit.collider;
            this.contactType = contactType;
            this.contactFlags = SurfaceContactFlags.All;
            this.distance = hit.distance;
            this.triangleIndex = hit.triangleIndex;

            surfaceType = SurfaceLookup.GetSurfaceType(hit);
            point = hit.point;
            normal = hit.normal;
        }

        /// <summary>
        /// Empty has no collider and contact type None, but its surface type is Wood and its flags
        /// are All. Only the collider or the contact type tell it apart from a real contact.
        /// </summary>
        public static SurfaceContact Empty
        {
            get
            {
                return new SurfaceContact()
                {
                    collider = null,
                    contactType = SurfaceContactTypes.None,
                    contactFlags = SurfaceContactFlags.All,
                    distance = 0f,
                    triangleIndex = 0,

                    surfaceType = SurfaceTypes.Wood,
                    point = Vector3.zero,
                    normal = Vector3.zero
                };
            }
        }

        public bool CompareTag(string tag)
        {
            // A null or destroyed collider gives false instead of throwing.
            return collider && collider.CompareTag(tag);
        }
        

        /// <summary>
        /// Overwrites every hit-derived field but keeps contactType and contactFlags.
        /// </summary>
        public void Apply(RaycastHit hit)
        {
            collider = hit.collider;
            point = hit.point;
            normal = hit.normal;
            distance = hit.distance;     
            triangleIndex = hit.triangleIndex;

            surfaceType = SurfaceLookup.GetSurfaceType(hit);
        }
    }
}
