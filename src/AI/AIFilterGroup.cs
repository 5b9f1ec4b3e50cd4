/*
 * Lets a scene object hold a fixed set of AI query settings and apply them through AIManager. Both
 * public methods take the filter object from AIManager.GetGlobalFilter and fill it from the
 * serialized fields plus the caller's instigator and position. They pass it with the caller's list
 * to AIManager, clear it afterwards so none of these values stay on it, and return AIManager's int
 * result.
 */
namespace Elnevel.AI {

using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;

public class AIFilterGroup : MonoBehaviour {
    public int FindList(GameObject instigator, Vector3 position, List<AIEntity> aiGroup) {
        var filter = AIManager.GetGlobalFilter();

        // A serialized instigator takes precedence over the caller's object. Otherwise the entity
        // is looked up on the passed GameObject, and if none is found the filter's instigator is
        // not set here.
        if (this.instigator) {
            filter.instigator = this.instigator;
        } else if (instigator.TryFindEntity(out AIEntity aiEntity)) {
            filter.instigator = aiEntity;
        }

        // When a centerTransform is assigned, the passed position is ignored and the transform's
        // current world position is used instead.
        filter.position = centerTransform ? centerTransform.position : position;
        filter.faction = faction;
        filter.entityTypes = entityTypes;
        filter.sortFlags = sortFlags;
        filter.modeFlags = modeFlags;
        filter.distanceMin = distanceMin;
        filter.distanceMax = distanceMax;

        var result = AIManager.FindAIGroup(aiGroup, filter);
        // Cleared only after the result is in hand, since AIManager reads the filter during the
        // call.
        filter.Clear();

        return result;
    }

    /// <summary>
    /// Filter setup is identical to FindList; only the AIManager call differs, going to
    /// FilterAIGroup instead of FindAIGroup.
    /// </summary>
    public int FilterList(GameObject instigator, Vector3 position, List<AIEntity> aiGroup) {
        var filter = AIManager.GetGlobalFilter();

        if (this.instigator) {
            filter.instigator = this.instigator;
        } else if (instigator.TryFindEntity(out AIEntity aiEntity)) {
            filter.instigator = aiEntity;
        }

        filter.position = centerTransform ? centerTransform.position : position;
        filter.faction = faction;
        filter.entityTypes = entityTypes;
        filter.sortFlags = sortFlags;
        filter.modeFlags = modeFlags;
        filter.distanceMin = distanceMin;
        filter.distanceMax = distanceMax;

        var result = AIManager.FilterAIGroup(aiGroup, filter);
        filter.Clear();

        return result;
    }

    /* member variable */
    [SerializeField] private Entity.AIEntity instigator;
    [SerializeField] private AIFaction faction;
    [SerializeField] private Entity.AIEntityConfig[] entityTypes;
    [SerializeField] private AIFilterFlags sortFlags;
    [SerializeField] private AIModeFlags modeFlags;

    [SerializeField] private Transform centerTransform;
    [SerializeField] private float distanceMin;
    [SerializeField] private float distanceMax;

}

}
