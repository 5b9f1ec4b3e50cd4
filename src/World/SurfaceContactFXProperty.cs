/*
 * Serializable pairing of a surface contact effect table with bone attachment parameters, both
 * exposed read-only and returned as stored.
 */
using System;
using Elnevel.Entity;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.World
{
    [Serializable]
    public class SurfaceContactFXProperty
    {
        [SerializeField] private SurfaceContactFXTable contactTable;
        [SerializeField] private EntityBoneAttachParams[] boneAttachments;

        public SurfaceContactFXTable ContactTable
        {
            get { return contactTable; }
        }

        public EntityBoneAttachParams[] BoneAttachments
        {
            get { return boneAttachments; }
        }
    }
}
