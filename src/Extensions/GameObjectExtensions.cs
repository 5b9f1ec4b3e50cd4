using Elnevel;
using Elnevel.Entity;
using Elnevel.Players;
using UnityEngine;

/// <summary>
/// GameObject twins of the Collider helpers in ColliderExtensions: finding the entity, player or
/// entity component behind an object, and layer changes down a hierarchy.
/// </summary>
public static class GameObjectExtensions
{
    /********************************************************************************/

    public static bool TryFindEntity(this GameObject gameObject, out EntityBehaviour entityBehaviour)
    {
        // A null or destroyed object counts as no entity.
        if (gameObject == null)
        {
            entityBehaviour = null;
            return false;
        }

        // The checks run in order: an entity on the object itself, then a listener, then a
        // hitbox, as ColliderExtensions.TryFindEntity does.
        if (gameObject.TryGetComponent(out entityBehaviour))
        {
            return true;
        }

        if (gameObject.TryGetComponent(out EntityListener entityListener))
        {
            entityBehaviour = entityListener.Entity;
            return entityBehaviour != null;
        }

        if (gameObject.TryGetComponent(out EntityHitbox entityHitbox))
        {
            entityBehaviour = entityHitbox.Owner;
            return entityBehaviour != null;
        }

        return false;
    }

    /// <summary>
    /// As TryFindEntity, but a hitbox does not lead to its owner: only an entity on the object
    /// itself or behind a listener counts.
    /// </summary>
    public static bool TryFindEntityNoHitbox(this GameObject gameObject, out EntityBehaviour entityBehaviour)
    {
        if (gameObject == null)
        {
            entityBehaviour = null;
            return false;
        }

        if (gameObject.TryGetComponent(out entityBehaviour))
        {
            return true;
        }

        if (gameObject.TryGetComponent(out EntityListener entityListener))
        {
            entityBehaviour = entityListener.Entity;
            return entityBehaviour != null;
        }

        return false;
    }

    /// <summary>
    /// The entity behind the object, when it is of type T.
    /// </summary>
    public static bool TryFindEntity<T>(this GameObject gameObject, out T entity) where T : EntityBehaviour
    {
        if (TryFindEntity(gameObject, out EntityBehaviour entityBehaviour) && entityBehaviour is T typed)
        {
            entity = typed;
            return true;
        }
        entity = null;
        return false;
    }

    public static bool TryFindPlayer(this GameObject gameObject, out PlayerEntity player)
    {
        return TryFindEntity(gameObject, out player);
    }

    public static bool IsPlayer(this GameObject gameObject)
    {
        return TryFindPlayer(gameObject, out _);
    }

    /********************************************************************************/

    /// <summary>
    /// The component on the object itself, else on the entity behind it.
    /// </summary>
    public static bool TryFindEntityComponent<T>(this GameObject gameObject, out T component) where T : EntityComponent
    {
        if (gameObject == null)
        {
            component = null;
            return false;
        }

        if (gameObject.TryGetComponent(out component))
        {
            return true;
        }

        if (TryFindEntity(gameObject, out EntityBehaviour entityBehaviour))
        {
            return entityBehaviour.TryGetComponent(out component);
        }

        return false;
    }

    /********************************************************************************/

    public static bool TryGetComponentInParent<T>(this GameObject gameObject, out T component) where T : Component
    {
        // As the Collider version: only the direct parent is searched.
        Transform parent = gameObject.transform.parent;
        if (parent && parent.TryGetComponent<T>(out component))
        {
            return true;
        }
        component = null;
        return false;
    }

    public static bool TryGetComponentInChildren<T>(this GameObject gameObject, out T component) where T : Component
    {
        // The object itself is searched first, then its children depth first.
        component = gameObject.GetComponentInChildren<T>();
        return component != null;
    }

    /********************************************************************************/

    public static void SetLayerRecursively(this GameObject gameObject, int layer)
    {
        LayerHelper.AssignLayerToAllChildren(gameObject, layer);
    }

    public static void SetLayerRecursively(this GameObject gameObject, LayerTypes layer)
    {
        LayerHelper.AssignLayerToAllChildren(gameObject, (int)layer);
    }

    /********************************************************************************/
}
