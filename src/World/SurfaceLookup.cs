/*
 * Works out which SurfaceTypes value a raycast hit or collider stands for, then spawns the contact
 * effects, decals and sounds that match it. A lookup tries a SurfaceOverride component first, then
 * an entity's model for colliders on the entity layers, then the _SurfaceType integer on the
 * renderer's material. It falls back to Wood when none of these gives a value. The resulting
 * SurfaceContact carries the type, point, normal and flags into the CreateContactFX overloads,
 * which find the type in a SurfaceContactFXTable. A SurfaceOverride on the hit collider may
 * replace the contact's flags at that point.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.Utility;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.World
{
    public static class SurfaceLookup
    {
        /// <summary>
        /// Only the CreateContact overload that updates an existing SurfaceContact requires this
        /// tag before it reads a SurfaceOverride; the other lookups ignore the tag.
        /// </summary>
        public const string SurfaceOverrideTag = "SurfaceOverride";
        /// <summary>
        /// Looked up once, so each material or property-block read passes an integer ID instead of
        /// hashing the name.
        /// </summary>
        private static readonly int surfaceTypeProp = Shader.PropertyToID("_SurfaceType");
        /// <summary>
        /// Colliders on these layers are treated as part of an entity, so CreateContact and
        /// TryCreateContact ask the entity's model before looking at materials.
        /// </summary>
        private static LayerMask entityLayer = LayerHelper.CreateMask(LayerTypes.Hitbox, LayerTypes.PhysicsSmall, LayerTypes.PhysicsMedium, LayerTypes.PhysicsLarge, LayerTypes.Door, LayerTypes.IgnoreFlare);
        /// <summary>
        /// Scratch list that every lookup shares, refilled by each GetSharedMaterials call, so the
        /// chosen material must be read before another lookup runs.
        /// </summary>
        private static readonly List<Material> sharedMaterials = new List<Material>();
        private static SurfaceTypes[] flammableSurfaces = {SurfaceTypes.Wood, SurfaceTypes.Carpet, SurfaceTypes.Hay, SurfaceTypes.Flesh};
        private static MaterialPropertyBlock block;

        /// <summary>
        /// Linear scan of the four listed types; for example, Hay matches the third entry and
        /// returns true, while any unlisted type returns false.
        /// </summary>
        public static bool IsFlammable(SurfaceTypes surfaceType) {
            for(int surfaceIndex = 0; surfaceIndex < flammableSurfaces.Length; surfaceIndex++) {
                if(surfaceType == flammableSurfaces[surfaceIndex]) return true;
            }
            return false;
        }

        /// <summary>
        /// True only when every bit of flags is set, and None always gives false. For example, with
        /// contactFlags VFX|Sound, asking for VFX|Decal returns false because Decal is missing.
        /// </summary>
        public static bool HasContactFlags(this ref SurfaceContactFlags contactFlags, SurfaceContactFlags flags) => flags != SurfaceContactFlags.None && (contactFlags & flags) == flags;

        /// <summary>
        /// Sets or clears only the given bits. The ref receiver writes the result back to the
        /// caller's variable.
        /// </summary>
        public static void SetContactFlags(this ref SurfaceContactFlags contactFlags, SurfaceContactFlags flags, bool value) {
            if(value) contactFlags |= flags;
            else contactFlags &= ~flags;
        }

        public static void AddContactFlags(this ref SurfaceContactFlags contactFlags, SurfaceContactFlags flags) => contactFlags |= flags;

        public static void RemoveContactFlags(this ref SurfaceContactFlags contactFlags, SurfaceContactFlags flags) => contactFlags &= ~flags;

        /// <summary>
        /// Builds a contact from a hit. The surface comes from a SurfaceOverride on the collider,
        /// else from the entity model for entity-layer colliders, else from the material of the hit
        /// submesh. A branch that finds nothing leaves Wood. Flags start as All.
        /// </summary>
        public static SurfaceContact CreateContact(RaycastHit hit, SurfaceContactTypes contactType) {
            var surfaceType = SurfaceTypes.Wood;
            Renderer hitRenderer = null;
            var submaterialIndex = 0;
            var hitCollider = hit.collider;
            if(hitCollider.TryGetComponent(out SurfaceOverride surfaceOverride)) surfaceType = surfaceOverride.GetSurfaceType();
            else {
                // A hitbox names its owner directly; otherwise the entity is searched for from the
                // GameObject. Without an entity model, the collider's own Renderer is used with
                // material slot 0.
                if(LayerHelper.Contains(entityLayer, hitCollider.gameObject)) {
                    EntityBehaviour entity;
                    var entityFound = false;
                    if(hitCollider.TryGetComponent(out EntityHitbox hitboxEntity)) {
                        entity = hitboxEntity.Owner;
                        entityFound = true;
                    }
                    else if(hitCollider.gameObject.TryFindEntity(out entity)) entityFound = true;
                    if(entityFound && entity.HasModel) surfaceType = entity.Model.GetSurfaceType();
                    else hitRenderer = hitCollider.GetComponent<Renderer>();
                }
                else if(hitCollider.TryGetComponent(out hitRenderer)) {
                    // Only a MeshCollider reports which triangle was hit. triangleIndex * 3 is
                    // that triangle's first slot in the index buffer (triangle 7 starts at 21),
                    // which selects the submesh and so the material slot.
                    if(hitCollider is MeshCollider meshCollider)
                        submaterialIndex = MeshHelper.GetSubmeshForTriangle(meshCollider.sharedMesh, hit.triangleIndex * 3);
                } else if(hitCollider.TryGetComponent(out RendererGroup rendererGroup)) hitRenderer = rendererGroup.Renderers[0];
                if(hitRenderer) {
                    hitRenderer.GetSharedMaterials(sharedMaterials);
                    // The submesh index is range-checked against the material count here, as in
                    // GetSurfaceType(RaycastHit).
                    if(submaterialIndex >= 0 && submaterialIndex < sharedMaterials.Count) surfaceType = GetSurfaceType(sharedMaterials[submaterialIndex]);
                }
            }
            return new SurfaceContact {
                collider = hit.collider,
                triangleIndex = hit.triangleIndex,
                surfaceType = surfaceType,
                contactType = contactType,
                contactFlags = SurfaceContactFlags.All,
                point = hit.point,
                normal = hit.normal
            };
        }

        /// <summary>
        /// Resolves the surface like CreateContact, except that a hitbox's own SurfaceOverride is
        /// checked before its owner, and the owner comes through TryGetOwner.
        /// </summary>
        public static bool TryCreateContact(RaycastHit hit, SurfaceContactTypes contactType, out SurfaceContact surfaceContact) {
            var foundContactRenderer = true;
            var surfaceType = SurfaceTypes.Wood;
            Renderer hitRenderer = null;
            var submaterialIndex = 0;
            var hitCollider = hit.collider;
            if(hitCollider.TryGetComponent(out SurfaceOverride surfaceOverride)) surfaceType = surfaceOverride.GetSurfaceType();
            else {
                if(LayerHelper.Contains(entityLayer, hitCollider.gameObject)) {
                    EntityBehaviour entity = null;
                    var entityFound = false;
                    if(hitCollider.TryGetComponent(out EntityHitbox hitboxEntity)) {
                        if(hitboxEntity.SurfaceOverride) surfaceType = hitboxEntity.SurfaceOverride.GetSurfaceType();
                        else if(hitboxEntity.TryGetOwner(out entity)) entityFound = true;
                    } else if(hitCollider.gameObject.TryFindEntity(out entity)) entityFound = true;
                    if(entityFound && entity.HasModel) surfaceType = entity.Model.GetSurfaceType();
                    else hitRenderer = hitCollider.GetComponent<Renderer>();
                }
                else if(hitCollider.TryGetComponent(out hitRenderer)) {
                    if(hitCollider is MeshCollider meshCollider)
                        submaterialIndex = MeshHelper.GetSubmeshForTriangle(meshCollider.sharedMesh, hit.triangleIndex * 3);
                } else if(hitCollider.TryGetComponent(out RendererGroup rendererGroup)) hitRenderer = rendererGroup.Renderers[0];
                if(hitRenderer) {
                    hitRenderer.GetSharedMaterials(sharedMaterials);
                    if(submaterialIndex >= 0 && submaterialIndex < sharedMaterials.Count) surfaceType = GetSurfaceType(sharedMaterials[submaterialIndex]);
                }
            }
            surfaceContact = new SurfaceContact {
                collider = hit.collider,
                triangleIndex = hit.triangleIndex,
                surfaceType = surfaceType,
                contactType = contactType,
                contactFlags = SurfaceContactFlags.All,
                point = hit.point,
                normal = hit.normal
            };
            return foundContactRenderer;
        }

        /// <summary>
        /// Refills an existing contact from a new hit. A SurfaceOverride counts only when the
        /// collider also carries SurfaceOverrideTag. An entity-layer object counts only when its
        /// model exists. Otherwise the first renderer of a RendererGroup, or the object's own
        /// renderer, supplies the material.
        /// </summary>
        public static SurfaceContact CreateContact(SurfaceContact contact, SurfaceContactTypes contactType, RaycastHit hit) {
            var surfaceType = SurfaceTypes.Wood;
            var hitCollider = hit.collider;
            if(hitCollider.CompareTag(SurfaceOverrideTag) && hitCollider.TryGetComponent(out SurfaceOverride surfaceOverride)) surfaceType = surfaceOverride.GetSurfaceType();
            else {
                var hitObject = hitCollider.gameObject;
                Renderer hitRenderer = null;
                var submaterialIndex = 0;
                var foundRenderer = false;
                // The condition short-circuits, so a missing entity or model falls through to the
                // renderer search below.
                if(LayerHelper.Contains(entityLayer, hitObject) && hitObject.TryFindEntity(out var hitEntity) && hitEntity.Model) surfaceType = hitEntity.Model.GetSurfaceType();
                else {
                    // foundRenderer gates the material read below. It is true only when
                    // TryGetRenderer succeeds or the object has its own Renderer.
                    if(hitObject.TryGetComponent(out RendererGroup rendererGroup)) foundRenderer = rendererGroup.TryGetRenderer(0, out hitRenderer);
                    else if(hitObject.TryGetComponent(out hitRenderer)) {
                        if(hitCollider is MeshCollider meshCollider)
                            submaterialIndex = MeshHelper.GetSubmeshForTriangle(meshCollider.sharedMesh, hit.triangleIndex * 3);
                        foundRenderer = true;
                    }
                }
                if(foundRenderer) {
                    hitRenderer.GetSharedMaterials(sharedMaterials);
                    if(submaterialIndex >= 0 && submaterialIndex < sharedMaterials.Count) surfaceType = GetSurfaceType(sharedMaterials[submaterialIndex]);
                }
            }
            // Fields that are not assigned here keep the values they had in the passed contact.
            contact.collider = hitCollider;
            contact.surfaceType = surfaceType;
            contact.triangleIndex = hit.triangleIndex;
            contact.contactType = contactType;
            contact.contactFlags = SurfaceContactFlags.All;
            contact.point = hit.point;
            contact.normal = hit.normal;
            return contact;
        }

        public static VFXSystem CreateContactFX(SurfaceContactFXTable fxTable, SurfaceContact contact) => CreateContactFX(fxTable, contact, false, null, true, SoundParams.Default);
        public static VFXSystem CreateContactFX(SurfaceContactFXTable fxTable, SurfaceContact contact, bool playSound, SoundParams sfxParams) => CreateContactFX(fxTable, contact, false, null, playSound, sfxParams);

        public static void CreateContactFX(SurfaceContactFXProperty[] contactProperties, EntityModel targetModel, SurfaceContact surfaceContact, GameObject instigator) {
            var contactPropertyCount = contactProperties.Length;
            if(contactPropertyCount <= 0) return;
            for(var contactPropertyIndex = 0; contactPropertyIndex < contactPropertyCount; contactPropertyIndex++) CreateContactFX(contactProperties[contactPropertyIndex], targetModel, surfaceContact, instigator);
        }

        /// <summary>
        /// Returns null unless the property's table has an entry for the surface type. The effect
        /// sits 0.02 units out along the normal and faces along it, so a hit at (1,0,0) with normal
        /// (0,1,0) spawns at (1,0.02,0). On a skeletal model with bone attachments, one effect
        /// spawns per attachment and the last one is returned.
        /// </summary>
        public static VFXSystem CreateContactFX(SurfaceContactFXProperty contactProperty, EntityModel targetModel, SurfaceContact surfaceContact, GameObject instigator) {
            VFXSystem contactFX = null;
            if(contactProperty.ContactTable && contactProperty.ContactTable.TryGetContactFX(surfaceContact.surfaceType, out var fxConfig)) {
                var surfaceCollider = surfaceContact.collider;
                var position = surfaceContact.point + surfaceContact.normal * 0.02f;
                var rotation = Quaternion.LookRotation(surfaceContact.normal, Vector3.up);
                var contactFlags = surfaceContact.contactFlags;
                var attachmentCount = contactProperty.BoneAttachments.Length;
                var parented = true;
                // The override's flags replace the contact's flags outright rather than being
                // merged with them.
                if(surfaceCollider.TryGetComponent<SurfaceOverride>(out var surfaceOverride)) {
                    contactFlags = surfaceOverride.ContactFlags;
                }
                if(attachmentCount > 0 && targetModel is EntitySkeletalModel skeletonModel) {
                    for(var attachmentIndex = 0; attachmentIndex < attachmentCount; attachmentIndex++) {
                        var bio = contactProperty.BoneAttachments[attachmentIndex];
                        parented = bio.Parented;
                        if(fxConfig.contactFX) {
                            // Snapping needs both the Snap setting and a bone found on the model.
                            // Otherwise the current position and rotation are kept.
                            if(bio.Snap && skeletonModel.TryGetBone(bio.TargetBone, out var bone)) {
                                position = bone.TransformPoint(bio.PositionOffset);
                                rotation = bone.rotation * bio.RotationOffset;
                            }
                            contactFX = CreateContactFX(fxConfig, contactFlags, position, rotation, parented, targetModel, true, instigator);
                        }
                    }
                } else contactFX = CreateContactFX(fxConfig, contactFlags, position, rotation, parented, targetModel, true, instigator);
            }
            return contactFX;
        }

        /// <summary>
        /// With parentFX set, the effect is parented to the model's transform and registered as a
        /// dynamic attachment, so parentModel must then be non-null. When the flags include Sound
        /// and a contact sound exists, that sound plays with the instigator set; otherwise the
        /// effect plays with only the instigator.
        /// </summary>
        public static VFXSystem CreateContactFX(SurfaceContactFXConfig contactFxConfig, SurfaceContactFlags contactFlags, Vector3 position, Quaternion rotation, bool parentFX, EntityModel parentModel, bool pool, GameObject instigator) {
            var vfxSystem = GameObjectGenerator.Create<VFXSystem>(contactFxConfig.contactFX, position, rotation, parentFX ? parentModel.Transform : null, pool);
            if(parentFX) parentModel.AddDynamicAttachment(vfxSystem.Transform);
            var hasSound = false;
            if(contactFlags.HasContactFlags(SurfaceContactFlags.Sound)) {
                vfxSystem.UpdateSoundRoom();
                var sfxParams = SoundParams.Default;
                sfxParams.instigator = instigator;
                if(contactFxConfig.contactSound) {
                    vfxSystem.Play(contactFxConfig.contactSound, sfxParams);
                    hasSound = true;
                }
            }
            if(!hasSound) vfxSystem.Play(instigator);
            return vfxSystem;
        }

        /// <summary>
        /// Spawns the VFX and the decal independently, each one gated by its flag and by the config
        /// having that asset. Returns null when there is no table entry, the VFX flag is off, or
        /// the config has no effect prefab.
        /// </summary>
        public static VFXSystem CreateContactFX(SurfaceContactFXTable fxTable, SurfaceContact contact, bool parentFX, Transform parent, bool playSound, SoundParams sfxParams) {
            var surfaceType = contact.surfaceType;
            var surfaceCollider = contact.collider;
            var contactFlags = contact.contactFlags;
            VFXSystem contactVFX = null;
            if(fxTable.TryGetContactFX(surfaceType, out var fxConfig)) {
                var position = contact.point + contact.normal * 0.02f;
                var rotation = Quaternion.LookRotation(contact.normal, Vector3.up);
                EntityBehaviour parentEntity;
                bool parentedToEntity;
                // The effect is registered on a model only when parent belongs to an entity that
                // has a model. parentFX separately parents the VFX to the hit collider's
                // transform.
                if(parent && parent.gameObject.TryFindEntity(out parentEntity) && parentEntity.Model) parentedToEntity = true;
                else {
                    parentedToEntity = false;
                    parentEntity = null;
                }
                // Flags are replaced only after the table lookup succeeds, so a missing entry
                // skips everything regardless of the override.
                if(surfaceCollider.TryGetComponent(out SurfaceOverride surfaceOverride)) {
                    contactFlags = surfaceOverride.ContactFlags;
                }
                if(contactFlags.HasContactFlags(SurfaceContactFlags.VFX) && fxConfig.contactFX) {
                    contactVFX = GameObjectGenerator.Create<VFXSystem>(fxConfig.contactFX, position, rotation, parentFX ? surfaceCollider.transform : null);
                    if(parentedToEntity) parentEntity.Model.AddDynamicAttachment(contactVFX.Transform);
                    // The collider-based Play overload is used when the Sound flag is off,
                    // playSound is false, or no contact sound is configured.
                    if(contactFlags.HasContactFlags(SurfaceContactFlags.Sound) && playSound) {
                        contactVFX.UpdateSoundRoom();
                        if(fxConfig.contactSound) contactVFX.Play(fxConfig.contactSound, sfxParams);
                        else contactVFX.Play(contact.collider.gameObject, playSound, null, sfxParams);
                    } else contactVFX.Play(contact.collider.gameObject, playSound, null, sfxParams);
                }
                if(contactFlags.HasContactFlags(SurfaceContactFlags.Decal) && fxConfig.contactDecal) {
                    // The decal is parented to parent rather than to the collider, and it is
                    // attached to the entity model through AttachDecal when parentedToEntity
                    // holds.
                    var decalObject = GameObjectGenerator.Create(fxConfig.contactDecal, position, rotation, parent);
                    if(parentedToEntity && decalObject.TryGetComponent(out DecalRenderer decalRenderer) && parentEntity.TryGetModel(out var entityModel)) entityModel.AttachDecal(decalRenderer);
                    if(decalObject.TryGetComponent(out ObjectRecycle recycle)) recycle.Play();
                }
            }
            return contactVFX;
        }

        /// <summary>
        /// Ignores the contact flags and any SurfaceOverride, but still needs the effect prefab,
        /// because the sound plays through a spawned VFXSystem.
        /// </summary>
        public static void CreateContactSFX(SurfaceContactFXTable fxTable, SurfaceContact contact, SoundParams sfxParams, bool parentFX) {
            var surfaceType = contact.surfaceType;
            var surfaceCollider = contact.collider;
            if(fxTable.TryGetContactFX(surfaceType, out var fxConfig)) {
                var position = contact.point + contact.normal * 0.02f;
                var rotation = Quaternion.LookRotation(contact.normal, Vector3.up);
                if(fxConfig.contactFX) {
                    var contactVFX = GameObjectGenerator.Create<VFXSystem>(fxConfig.contactFX, position, rotation, parentFX ? surfaceCollider.transform : null);
                    contactVFX.UpdateSoundRoom();
                    contactVFX.PlaySound(fxConfig.contactSound, sfxParams);
                }
            }
        }

        /// <summary>
        /// There is no hit data here, so no submesh can be chosen. Hitboxes use their override or
        /// their owner's model. Other colliders use a SurfaceOverride's serialized surfaceType
        /// field rather than its GetSurfaceType, or the first material of a MeshRenderer.
        /// </summary>
        public static SurfaceTypes GetSurfaceType(Collider col) {
            var surfaceType = SurfaceTypes.Wood;
            if(col.gameObject.layer == (int)LayerTypes.Hitbox) {
                if(col.TryGetComponent(out EntityHitbox hitbox)) {
                    var owner = hitbox.Owner;
                    if(hitbox.SurfaceOverride) surfaceType = hitbox.SurfaceOverride.GetSurfaceType();
                    else if(owner && owner.Model) surfaceType = owner.Model.GetSurfaceType();
                }
            } else {
                if(col.TryGetComponent(out SurfaceOverride surfaceOverride)) surfaceType = surfaceOverride.surfaceType;
                else {
                    if(col.TryGetComponent(out MeshRenderer meshRenderer)) surfaceType = GetSurfaceType(meshRenderer.sharedMaterial);
                }
            }
            return surfaceType;
        }

        /// <summary>
        /// Branches on the layer. Hitbox uses the hitbox's override or owner model. PhysicsSmall
        /// and PhysicsMedium also search for an entity. All other layers resolve through materials,
        /// and no path reads a SurfaceOverride component on the collider itself.
        /// </summary>
        public static SurfaceTypes GetSurfaceType(RaycastHit hit) {
            var surfaceType = SurfaceTypes.Wood;
            var hitCollider = hit.collider;
            var submaterialIndex = 0;
            switch((LayerTypes)hitCollider.gameObject.layer) {
            case LayerTypes.Hitbox:
                if(hitCollider.TryGetComponent(out EntityHitbox entityHitbox)) {
                    var owner = entityHitbox.Owner;
                    if(entityHitbox.SurfaceOverride) surfaceType = entityHitbox.SurfaceOverride.GetSurfaceType();
                    else if(owner && owner.Model) surfaceType = owner.Model.GetSurfaceType();
                }
                break;
            case LayerTypes.PhysicsSmall:
            case LayerTypes.PhysicsMedium:
                if(hitCollider.TryGetComponent(out EntityHitbox physicsHitbox)) {
                    var physicsOwner = physicsHitbox.Owner;
                    if(physicsHitbox.SurfaceOverride) surfaceType = physicsHitbox.SurfaceOverride.GetSurfaceType();
                    else if(physicsOwner && physicsOwner.Model) surfaceType = physicsOwner.Model.GetSurfaceType();
                } else if(hitCollider.TryFindEntity(out var physicsEntity) && physicsEntity.HasModel) surfaceType = physicsEntity.Model.GetSurfaceType();
                break;
            default: {
                if(hitCollider is MeshCollider meshCollider && hitCollider.TryGetComponent(out MeshRenderer meshRenderer)) {
                    submaterialIndex = MeshHelper.GetSubmeshForTriangle(meshCollider.sharedMesh, hit.triangleIndex * 3);
                    // An out-of-range submesh leaves Wood; for example, submesh 3 on a renderer
                    // with 3 materials (slots 0 to 2) breaks here.
                    if(submaterialIndex < 0 || submaterialIndex > meshRenderer.GetMaterialCount() - 1) break;
                    meshRenderer.GetSharedMaterials(sharedMaterials);
                    surfaceType = GetSurfaceType(sharedMaterials[submaterialIndex]);
                } else {
                    if(hitCollider.TryGetComponent(out RendererGroup rendererGroup)) {
                        // Without a MeshCollider, a RendererGroup decides the type as a whole;
                        // otherwise the MeshRenderer's first material does.
                        surfaceType = rendererGroup.GetSurfaceType();
                    } else {
                        if(hitCollider.TryGetComponent(out meshRenderer)) surfaceType = GetSurfaceType(meshRenderer);
                    }
                }
                break;
            }
            }
            return surfaceType;
        }

        public static SurfaceTypes GetSurfaceType(MeshRenderer meshRenderer) => GetSurfaceType(meshRenderer.sharedMaterial);

        /// <summary>
        /// A missing material, or a shader without _SurfaceType, gives Wood. Otherwise the stored
        /// integer is cast unchecked, so a value outside the enum passes through as it is.
        /// </summary>
        public static SurfaceTypes GetSurfaceType(Material mat) {
            var surfaceType = SurfaceTypes.Wood;
            if(mat && mat.HasProperty(surfaceTypeProp)) surfaceType = (SurfaceTypes)mat.GetInt(surfaceTypeProp);
            return surfaceType;
        }

        public static SurfaceTypes GetSurfaceType(MaterialPropertyBlock block) {
            var surfaceType = SurfaceTypes.Wood;
            if(block is not null && block.HasProperty(surfaceTypeProp)) surfaceType = (SurfaceTypes)block.GetInteger(surfaceTypeProp);
            return surfaceType;
        }
    }
}
