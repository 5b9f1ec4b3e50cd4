/*
 * Records which stim tags currently apply to an entity and which game objects caused each one, and
 * turns incoming stims into effects. Tag state is a dictionary from tag to EntityStimTagData, plus
 * a list of the same tags in first-added order. The first AddStimTag creates both, and every read
 * treats the uncreated state as empty. TryReact notifies the target entity, finds matching
 * reactions and sends each effect property to the entity or to the named component. Saving stores
 * each tag's id with its instigators' save ids. Loading replays them through AddStimTag.
 */
using System.Collections.Generic;
using UnityEngine;
using Saving = Elnevel.Saving;

namespace Elnevel.Entity
{
    public class EntityStimReceiver : EntityComponent, Saving.ISaveComponent
    {
        /// <summary>
        /// Receives stim notifications and effects. When it is left empty, initialization and each
        /// react call fall back to this component's own entity.
        /// </summary>
        [SerializeField] private EntityBehaviour target;
        [SerializeField] private EntityStimTag[] tags;
        [SerializeField] private EntityStimReaction[] reactions;

        /// <summary>
        /// Maps each held tag to the objects holding it. tagList keeps the same keys in first-added
        /// order so saving can walk them by index, and the two must always be changed together.
        /// </summary>
        private Dictionary<EntityStimTag, EntityStimTagData> tagDataDict;
        private List<EntityStimTag> tagList;

        private static PropertyName componentId = "component_stim_receiver";
        
        private bool HasCachedTags { get; set; }

        #region Save
        private const string loadId = "stimReceiver";
        private static Saving.SaveVersion saveVersion = new Saving.SaveVersion(0, 0, 0);

        public string LoadID { get { return loadId; } }
        /// <summary>
        /// Nothing is saved before the first tag is added or when no tags are held.
        /// </summary>
        public bool ShouldSave { get { return HasCachedTags && tagList.Count > 0; } }
        public Saving.SaveVersion SaveVersion { get { return saveVersion; } }

        /// <summary>
        /// One saved tag: its TagId and the save ids of those instigators that could be resolved.
        /// </summary>
        protected struct TagStateData
        {
            public PropertyName tagId;
            public Saving.SaveObjectId[] instigators;

            public TagStateData(PropertyName tagId)
            {
                this.tagId = tagId;
                this.instigators = null;
            }
        }

        protected struct StateData
        {
            public TagStateData[] tags;
        }

        public Saving.SaveComponentFlags SaveFlags { get { return Saving.SaveComponentFlags.None; } }

        /// <summary>
        /// Writes one TagStateData per held tag, in tagList order. An instigator without a save id
        /// is left out, so a tag with three instigators of which one has no save id is written with
        /// two ids.
        /// </summary>
        public virtual object SaveData()
        {
            StateData data = new StateData();

            int tagsCount = HasCachedTags ? tagList.Count : 0;
            TagStateData[] dataTags = new TagStateData[tagsCount];

            if (tagsCount > 0)
            {
                TagStateData tag;

                int stimTagCount;
                int count = 0;
                GameObject instigator;
                Saving.SaveObjectId saveId;
                // A scratch list reused for every tag and cleared at the end of each iteration, so
                // it holds only the current tag's ids.
                List<Saving.SaveObjectId> _instigators = new List<Saving.SaveObjectId>();

                for (int i = 0; i < tagsCount; i++)
                {
                    EntityStimTag entityTag = tagList[i];

                    tag = new TagStateData(entityTag.TagId);

                    if (tagDataDict.TryGetValue(entityTag, out EntityStimTagData tagData))
                    {
                        stimTagCount = tagData.InstigatorCount;
                        count = 0;

                        for (int j = 0; j < stimTagCount; j++)
                        {
                            instigator = tagData.GetInstigator(j);

                            if (Saving.SaveLoadManager.TryGetGameObjectSaveId(instigator, out saveId))
                            {
                                _instigators.Add(saveId);
                                count++;
                            }
                        }
                    }

                    tag.instigators = new Saving.SaveObjectId[count];

                    for (int j = 0; j < count; j++)
                    {
                        tag.instigators[j] = _instigators[j];
                    }

                    dataTags[i] = tag;
                    _instigators.Clear();
                }
            }

            data.tags = dataTags;

            return data;
        }

        /// <summary>
        /// Adds the saved tags on top of whatever the receiver already holds rather than replacing
        /// it. Tags the entity manager cannot resolve by id are skipped, and so are instigators
        /// that cannot be found. AddStimTag ignores an instigator the tag already has, so it is not
        /// doubled.
        /// </summary>
        public virtual void LoadData(object dataIn)
        {
            // The cast throws if dataIn is not a StateData.
            TagStateData[] tags = ((StateData)dataIn).tags;
            int tagsCount = tags.Length;

            if (tagsCount > 0)
            {
                int count = 0;

                for (int i = 0; i < tagsCount; i++)
                {
                    TagStateData tag = tags[i];

                    if (GameManager.EntityManager.TryGetStimTag(tag.tagId, out EntityStimTag entityTag))
                    {
                        count = tag.instigators.Length;

                        for (int j = 0; j < count; j++)
                        {
                            if (Saving.SaveLoadManager.TryFindGameObject(tag.instigators[j], out GameObject instigator))
                            {
                                AddStimTag(entityTag, instigator);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Component
        public override PropertyName GetComponentId() { return componentId; }

        /// <summary>
        /// The inspector tags are registered with this receiver's own game object as instigator.
        /// RemoveStimTag must be given that same object to release them.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            if (target == null)
            {
                target = entityBehaviour;
            }

            AddStimTags(tags, gameObject);
        }
        #endregion

        private void CreateTagCache()
        {
            tagDataDict = new Dictionary<EntityStimTag, EntityStimTagData>();
            tagList = new List<EntityStimTag>();

            HasCachedTags = true;
        }

        /// <summary>
        /// A new tag gets a data record and is appended to tagList. A known tag only gains the
        /// instigator if it does not hold it yet. So each tag is held once and stays held while at
        /// least one instigator remains.
        /// </summary>
        public void AddStimTag(EntityStimTag tag, GameObject instigator)
        {
            if (!HasCachedTags)
            {
                CreateTagCache();
            }

            if (tagDataDict.TryGetValue(tag, out EntityStimTagData data))
            {
                if (!data.HasInstigator(instigator))
                {
                    data.AddInstigator(instigator);
                }
            }
            else
            {
                data = new EntityStimTagData(tag, instigator);
                tagDataDict.Add(tag, data);
                tagList.Add(tag);
            }
        }

        public void AddStimTags(EntityStimTag[] tags, GameObject instigator)
        {
            int count = tags.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    AddStimTag(tags[i], instigator);
                }
            }
        }

        /// <summary>
        /// Returns false until the first tag is added, because the cache does not exist yet.
        /// </summary>
        public bool HasStimTag(EntityStimTag tag)
        {
            if (HasCachedTags)
            {
                if (tagDataDict.ContainsKey(tag))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasAnyStimTags(EntityStimTag[] tags)
        {
            if (HasCachedTags)
            {
                int count = tags.Length;

                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (tagDataDict.ContainsKey(tags[i]))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counts the distinct instigators holding the tag, and gives 0 when the tag is absent. A
        /// tag added once by object A and twice by object B counts 2.
        /// </summary>
        public int GetStimTagCount(EntityStimTag tag)
        {
            if (HasCachedTags && tagDataDict.TryGetValue(tag, out EntityStimTagData data))
            {
                return data.InstigatorCount;
            }

            return 0;
        }

        /// <summary>
        /// Removes only this instigator's hold, and the tag itself goes once its last instigator is
        /// gone. A tag held by A and B stays after removing A and disappears after removing B.
        /// Removing an object that does not hold the tag changes nothing.
        /// </summary>
        public void RemoveStimTag(EntityStimTag tag, GameObject instigator)
        {
            if (HasCachedTags && tagDataDict.TryGetValue(tag, out EntityStimTagData data))
            {
                data.RemoveInstigator(instigator);

                if (data.InstigatorCount <= 0)
                {
                    tagDataDict.Remove(tag);
                    tagList.Remove(tag);
                }
            }
        }

        /// <summary>
        /// Applies the rule of RemoveStimTag to each tag in the array.
        /// </summary>
        public void RemoveStimTags(EntityStimTag[] tags, GameObject instigator)
        {
            if (!HasCachedTags) { return; }

            int count = tags.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    EntityStimTag tag = tags[i];

                    if (tagDataDict.TryGetValue(tag, out EntityStimTagData data))
                    {
                        data.RemoveInstigator(instigator);

                        if (data.InstigatorCount <= 0)
                        {
                            tagDataDict.Remove(tag);
                            tagList.Remove(tag);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops every tag and instigator at once, including those added at initialization. The
        /// cache stays created, so later adds do not rebuild it.
        /// </summary>
        public void ClearStimTags()
        {
            if (HasCachedTags)
            {
                tagDataDict.Clear();
                tagList.Clear();
            }
        }

        /// <summary>
        /// True if any reaction lists any of the action's tags. TryReact uses it as a quick check
        /// before testing each reaction.
        /// </summary>
        public bool HasReaction(EntityStimAction action)
        {
            if (reactions.Length > 0 && action.TagCount > 0)
            {
                EntityStimTag[] actionTags = action.Tags;

                foreach (EntityStimReaction reaction in reactions)
                {
                    foreach (EntityStimTag actionTag in actionTags)
                    {
                        if (reaction.HasTag(actionTag))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public bool HasReaction(EntityStimTag tag)
        {
            if (reactions.Length > 0)
            {
                foreach (EntityStimReaction reaction in reactions)
                {
                    if (reaction.HasTag(tag))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the action overload, an empty tags array is not checked first; the loop simply
        /// finds nothing.
        /// </summary>
        public bool HasReaction(EntityStimTag[] tags)
        {
            if (reactions.Length > 0)
            {
                int count = tags.Length;

                for (int i = 0; i < count; i++)
                {
                    foreach (EntityStimReaction reaction in reactions)
                    {
                        if (reaction.HasTag(tags[i]))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Always notifies the target entity first, even when no reaction matches. The outer loop
        /// runs over the incoming tags, so a reaction matches once per tag it shares. With tags A
        /// and B and a reaction listing both, that reaction's effects are applied twice and true is
        /// returned.
        /// </summary>
        public bool TryReact(EntityStimTag[] tags, GameObject source, GameObject instigator)
        {
            bool canReact = false;

            EntityBehaviour entity = target != null ? target : entityBehaviour;
            entity.OnStimTag(tags, source, instigator);

            if (reactions.Length > 0)
            {
                int count = tags.Length;

                for (int i = 0; i < count; i++)
                {
                    foreach (EntityStimReaction reaction in reactions)
                    {
                        if (reaction.HasTag(tags[i]))
                        {
                            React(reaction, source, instigator);
                            canReact = true;
                        }
                    }
                }
            }

            return canReact;
        }

        /// <summary>
        /// Each matching reaction is applied once, in reactions order, because this loop runs over
        /// reactions and CanReact stops at the first shared tag.
        /// </summary>
        public bool TryReact(EntityStimAction action, GameObject source, GameObject instigator)
        {
            bool canReact = false;

            EntityBehaviour entity = target != null ? target : entityBehaviour;
            entity.OnStimTag(action.Tags, source, instigator);

            if (HasReaction(action))
            {
                foreach (EntityStimReaction reaction in reactions)
                {
                    if (reaction.CanReact(action))
                    {
                        React(reaction, source, instigator);
                        canReact = true;
                    }
                }
            }

            return canReact;
        }

        /// <summary>
        /// Applies the reaction's effects in their array order. Called directly, it applies them
        /// with no tag check.
        /// </summary>
        public void React(EntityStimReaction reaction, GameObject source, GameObject instigator)
        {
            if (reaction.EffectCount > 0)
            {
                for (int i = 0; i < reaction.EffectCount; i++)
                {
                    ApplyEffect(reaction.GetEffect(i), source, instigator);
                }
            }
        }

        /// <summary>
        /// Routes each property by its ComponentId. If the id equals the target entity's type id,
        /// the entity handles the property; otherwise the entity's component with that id does. A
        /// property naming neither is ignored.
        /// </summary>
        private void ApplyEffect(EntityStimEffect effect, GameObject source, GameObject instigator)
        {
            if (effect.PropertyCount > 0)
            {
                EntityBehaviour entity = target != null ? target : entityBehaviour;

                EntityStimProperty property;
                EntityComponent component;

                for (int i = 0; i < effect.PropertyCount; i++)
                {
                    property = effect.GetProperty(i);

                    if (entity.GetEntityTypeId() == property.ComponentId)
                    {
                        entity.OnStimProperty(property, source, instigator);
                    }
                    else if (entity.TryGetComponent(property.ComponentId, out component))
                    {
                        component.OnStimProperty(property, source, instigator);
                    }
                }
            }
        }
    }
}
