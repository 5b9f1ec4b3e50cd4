using System.Collections.Generic;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    using Saving;

    /// <summary>
    /// A zone owned by one faction that hands itself to actors entering its trigger and saves only
    /// its active flag.
    /// </summary>
    public class AITerritory : MonoBehaviour, ISaveComponent
    {
        [SerializeField] private AIFaction owningFaction;
        [SerializeField] private bool      playerNonHostile;

        [Header("Betrayal")]
        [SerializeField] private AITerritoryBetrayalConfig betrayalConfig;
        [SerializeField] private bool startActive = true;
        
        private HashSet<EntityBehaviour> insideEntities;
        
        private float betrayalSpeed;
        private bool  isActive = true;

        public bool IsActive => isActive;

        public bool PlayerNonHostile => playerNonHostile;

        public float BetrayalSpeed
        {
            get
            {
                // With no config there is no betrayal, so the speed reads as zero.
                if (!betrayalConfig)
                {
                    return 0.0f;
                }

                return betrayalConfig.BetrayalSpeed;
            }
        }

        private bool HasSetup { get; set; }

        #region ISaveComponent

        /// <summary>
        /// Saved only when the state differs from the scene default, so untouched territories add
        /// nothing to the save file.
        /// </summary>
        public bool ShouldSave
            => isActive != startActive;

        private const string loadID = "territory";
        public string LoadID
            => loadID;

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion
            => saveVersion;
        
        public SaveComponentFlags SaveFlags
            => SaveComponentFlags.None;

        private class StateData
        {
            public bool active;
        }
        
        public object SaveData()
            => new StateData() { active = isActive };

        /// <summary>
        /// Loading goes through SetTerritoryActive, which also sets HasSetup so Start will not
        /// overwrite the loaded state with startActive.
        /// </summary>
        public void LoadData(object dataIn)
        {
            var data = (StateData)dataIn;
            SetTerritoryActive(data.active);
        }

        #endregion

        /// <summary>
        /// The set is built here and not in Start, because SetTerritoryActive reads it and may run
        /// from a load before Start.
        /// </summary>
        private void Awake()
        {
            insideEntities = new HashSet<EntityBehaviour>();

            //Save
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }

        /// <summary>
        /// Skipped when a load or script already set the state before the first frame.
        /// </summary>
        private void Start()
        {
            if (!HasSetup)
            {
                SetTerritoryActive(startActive);
            }
        }

        /// <summary>
        /// Defines whether this AI faction owns this territory or not. This allows you to quickly assign ownership to AI without being inside
        /// This is generally used only for script driven territory assignment
        /// </summary>
        /// <param name="faction"></param>
        /// <returns></returns>
        public bool IsOwnedByFaction(AIFaction faction)
        {
            if (faction == owningFaction) return true;
            return false;
        }

        /// <summary>
        /// Whether we should check this entity for betrayal on the confirm occurring
        /// </summary>
        /// <param name="faction"></param>
        /// <param name="entityType"></param>
        public bool ShouldCheckBetrayal(AIFaction faction, EntityTypes entityType)
        {
            //we only want to bother with a check, if we have betrayal config
            if (betrayalConfig)
            {
                //only the assigned owning faction will check
                if (faction != owningFaction)
                {
                    return false;
                }

                //check what entities
                switch (entityType)
                {
                    //AI will attempt to catch AI
                    case EntityTypes.AI:
                        return betrayalConfig.EntityTypes.HasFlag(AIBetrayalEntityFlag.AI);

                    //AI will  attempt to catch player
                    case EntityTypes.Player:
                        return betrayalConfig.EntityTypes.HasFlag(AIBetrayalEntityFlag.Player);
                }
            }

            return false;
        }

        //Set territory to active
        public void SetTerritoryActive(bool isActive)
        {
            this.isActive = isActive;

            if (insideEntities.Count > 0)
            {
                foreach (var entityBehaviour in insideEntities)
                {
                    // Only actors that passed the ActorModel check on enter are ever tracked, so
                    // the cast is expected to succeed here.
                    var actorModel = entityBehaviour.Model as ActorModel;
                    if (isActive)
                    {
                        actorModel.SetTerritory(this);
                    }
                    else if (actorModel.InTerritory(this))
                    {
                        actorModel.ClearTerritory();
                    }
                }
            }

            HasSetup = true;
        }

        //apply territory on enter
        private void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.TryFindEntity(out EntityBehaviour entity))
            {
                if (entity.Model)
                {
                    var actorModel = entity.Model as ActorModel;
                    if (actorModel != null)
                    {
                        if(isActive)
                        {
                            actorModel.SetTerritory(this);
                        }

                        //cache entity
                        insideEntities.Add(entity);
                    }
                }
            }
        }

        //clear territory on exit
        private void OnTriggerExit(Collider other)
        {
            if (other.gameObject.TryFindEntity(out EntityBehaviour entity))
            {
                if (entity.Model)
                {
                    var actorModel = entity.Model as ActorModel;
                    if (actorModel != null)
                    {
                        // Only clears when this territory is the actor's current one, so leaving
                        // an overlapping zone does not wipe the one it moved into.
                        if (actorModel.InTerritory(this))
                        {
                            actorModel.ClearTerritory();
                        }

                        //remove entity from tracking
                        insideEntities.Remove(entity);
                    }
                }
            }
        }

        //on destroy
        private void OnDestroy()
        {
            //save
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
