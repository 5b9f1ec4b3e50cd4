/*
 * Builds a sound-cue lookup asset for AI actors by pairing each AISoundCues key with a SoundAsset
 * that a designer assigns in the inspector. The asset derives from ActorSoundLibrary, and its
 * override of AddDefinedSoundCues first lets the base class register the cues every actor shares.
 * It then registers the AI-specific keys, reading the clips from two serialized groups:
 * AmbientCues holds the four background loops and VocalCues holds everything spoken. Both groups
 * expose their private serialized fields only through read-only getters, so code can read the
 * assignments but cannot change them.
 */
using Elnevel.AI;
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.AI
{
    /// <summary>
    /// Unity adds an entry at Entity/AI/Sound/Sound Library under the Assets &gt; Create menu, and
    /// a new asset made there is named AISoundLibrary until renamed. Each AI kind can have its own
    /// asset with different clips, all behind the same cue keys.
    /// </summary>
    [CreateAssetMenu(fileName = "AISoundLibrary", menuName = "Entity/AI/Sound/Sound Library")]
    public class AISoundCueLibrary : ActorSoundLibrary
    {
        /// <summary>
        /// Ambient background loops, edited inline in the inspector because AmbientCues is marked
        /// serializable. Its four getters feed the Ambient_ keys registered below.
        /// </summary>
        [SerializeField] private AmbientCues ambient;
        /// <summary>
        /// Every vocal clip for this library, shown in the inspector in header sections. Each
        /// getter is read exactly once in AddDefinedSoundCues, where it is paired with a key of a
        /// matching name.
        /// </summary>
        [SerializeField] private VocalCues vocal;

        /// <summary>
        /// Registers every AI cue key with its clip by calling the inherited AddSoundCue once per
        /// key. Any slot left empty in the inspector is passed on as null; this method does no
        /// checking of its own.
        /// </summary>
        protected override void AddDefinedSoundCues()
        {
            // Runs the base registration first, so the cues shared by all actors are added before
            // the AI-only ones below. Leaving this call out would drop those shared cues from
            // every AI library.
            base.AddDefinedSoundCues();

            // The four ambient keys take their clips from the ambient group, and the key for each
            // state reads the getter of the same name. Example: Ambient_Combat reads
            // ambient.CombatLoop.
            AddSoundCue(AISoundCues.Ambient_Sleep, ambient.SleepLoop);
            AddSoundCue(AISoundCues.Ambient_Idle, ambient.IdleLoop);
            AddSoundCue(AISoundCues.Ambient_Alerted, ambient.AlertedLoop);
            AddSoundCue(AISoundCues.Ambient_Combat, ambient.CombatLoop);

            // The action vocals come from the first block of VocalCues fields, which sits above
            // the first header in the inspector. Eating has separate enter, loop and exit keys,
            // and grunting has plain, light and heavy variants.
            AddSoundCue(AISoundCues.Vocal_Action_Wakeup, vocal.ActionWakeup);
            AddSoundCue(AISoundCues.Vocal_Action_Sleep, vocal.ActionSleep);
            AddSoundCue(AISoundCues.Vocal_Action_Sniff, vocal.ActionSniff);
            AddSoundCue(AISoundCues.Vocal_Action_Eat_Enter, vocal.ActionEatEnter);
            AddSoundCue(AISoundCues.Vocal_Action_Eat_Loop, vocal.ActionEatLoop);
            AddSoundCue(AISoundCues.Vocal_Action_Eat_Exit, vocal.ActionEatExit);
            AddSoundCue(AISoundCues.Vocal_Action_Grunt, vocal.ActionGrunt);
            AddSoundCue(AISoundCues.Vocal_Action_GruntLight, vocal.ActionGruntLight);
            AddSoundCue(AISoundCues.Vocal_Action_GruntHeavy, vocal.ActionGruntHeavy);
            
            // The alert keys do not give every sense to every level. Zero has a plain cue plus
            // sight and hear, One has sight, hear and smell, Two has only sight and hear, and
            // Three has one plain cue. A new sense or level needs a key, a field, a getter and a
            // line here.
            AddSoundCue(AISoundCues.Vocal_AlertZero, vocal.AlertZero);
            AddSoundCue(AISoundCues.Vocal_AlertZero_Sight, vocal.AlertZeroSight);
            AddSoundCue(AISoundCues.Vocal_AlertZero_Hear, vocal.AlertZeroHear);
            AddSoundCue(AISoundCues.Vocal_AlertOne_Sight, vocal.AlertOneSight);
            AddSoundCue(AISoundCues.Vocal_AlertOne_Hear, vocal.AlertOneHear);
            AddSoundCue(AISoundCues.Vocal_AlertOne_Smell, vocal.AlertOneSmell);
            AddSoundCue(AISoundCues.Vocal_AlertTwo_Sight, vocal.AlertTwoSight);
            AddSoundCue(AISoundCues.Vocal_AlertTwo_Hear, vocal.AlertTwoHear);
            AddSoundCue(AISoundCues.Vocal_AlertThree, vocal.AlertThree);

            // The search keys are registered in the same order as the Search header's fields. Note
            // that the getters are declared with SearchScanInitial before SearchEnter, an order
            // that has no effect on anything.
            AddSoundCue(AISoundCues.Vocal_Search_Enter, vocal.SearchEnter);
            AddSoundCue(AISoundCues.Vocal_Search_ScanInitial, vocal.SearchScanInitial);
            AddSoundCue(AISoundCues.Vocal_Search_Taunt, vocal.SearchTaunt);
            AddSoundCue(AISoundCues.Vocal_Search_TauntPlayer, vocal.SearchTauntPlayer);
            AddSoundCue(AISoundCues.Vocal_Search_Found, vocal.SearchFound);
            AddSoundCue(AISoundCues.Vocal_Search_FoundPlayer, vocal.SearchFoundPlayer);
            AddSoundCue(AISoundCues.Vocal_Search_Fail, vocal.SearchFail);
            
            // The combat keys map one-to-one onto the sixteen Combat fields in the order they are
            // declared. The friendly-fire keys come in three variants: accidental, unaccidental
            // and start-infight.
            AddSoundCue(AISoundCues.Vocal_Combat_Enrage, vocal.CombatEnrage);
            AddSoundCue(AISoundCues.Vocal_Combat_TauntTarget, vocal.CombatTauntTarget);
            AddSoundCue(AISoundCues.Vocal_Combat_PleadTarget, vocal.CombatPleadTarget);
            AddSoundCue(AISoundCues.Vocal_Combat_ChargeTarget, vocal.CombatChargeTarget);
            AddSoundCue(AISoundCues.Vocal_Combat_TargetOutOfReach, vocal.CombatTargetOutOfReach);
            AddSoundCue(AISoundCues.Vocal_Combat_TargetLost, vocal.CombatTargetLost);
            AddSoundCue(AISoundCues.Vocal_Combat_AllyDamage, vocal.CombatAllyDamage);
            AddSoundCue(AISoundCues.Vocal_Combat_AllyDeath, vocal.CombatAllyDeath);
            AddSoundCue(AISoundCues.Vocal_Combat_FriendlyFire_Accidental, vocal.CombatFriendlyFireAccidental);
            AddSoundCue(AISoundCues.Vocal_Combat_FriendlyFire_Unaccidental, vocal.CombatFriendlyFireUnaccidental);
            AddSoundCue(AISoundCues.Vocal_Combat_FriendlyFire_StartInfight, vocal.CombatFriendlyFireStartInfight);
            AddSoundCue(AISoundCues.Vocal_Combat_KillEnemy, vocal.CombatKillEnemy);
            AddSoundCue(AISoundCues.Vocal_Combat_KillPlayer, vocal.CombatKillPlayer);
            AddSoundCue(AISoundCues.Vocal_Combat_KillVermin, vocal.CombatKillVermin);
            AddSoundCue(AISoundCues.Vocal_Combat_WarnAlly, vocal.CombatWarnAlly);
            AddSoundCue(AISoundCues.Vocal_Combat_Sniper, vocal.CombatSniper);
            
            // The command keys come from the first three fields under the Command/Inform header.
            AddSoundCue(AISoundCues.Vocal_Command_Alarm, vocal.CommandAlarm);
            AddSoundCue(AISoundCues.Vocal_Command_Search, vocal.CommandSearch);
            AddSoundCue(AISoundCues.Vocal_Command_Attack, vocal.CommandAttack);
            
            // The inform keys come from the last three fields under that same Command/Inform
            // header, which has no header of its own.
            AddSoundCue(AISoundCues.Vocal_Inform_FoundPlayer, vocal.InformFoundPlayer);
            AddSoundCue(AISoundCues.Vocal_Inform_FoundSuspicious, vocal.InformFoundSuspicious);
            AddSoundCue(AISoundCues.Vocal_Inform_SensedCombat, vocal.InformSensedCombat);
            
            // The react keys, registered here with Player_Traitor before Player_Disguise, while
            // the fields and getters declare Disguise before Traitor. Registration order is fixed
            // by these lines alone and does not follow the order in which the fields are declared.
            AddSoundCue(AISoundCues.Vocal_React_Alert, vocal.ReactAlert);
            AddSoundCue(AISoundCues.Vocal_React_Suspicious, vocal.ReactSuspicious);
            AddSoundCue(AISoundCues.Vocal_React_LightBroken, vocal.ReactLightBroken);
            AddSoundCue(AISoundCues.Vocal_React_LightOff, vocal.ReactLightOff);
            AddSoundCue(AISoundCues.Vocal_React_DeviceBroken, vocal.ReactDeviceBroken);
            AddSoundCue(AISoundCues.Vocal_React_DoorOpen, vocal.ReactDoorOpen);
            AddSoundCue(AISoundCues.Vocal_React_Obstacle_Door, vocal.ReactObstacleDoor);
            AddSoundCue(AISoundCues.Vocal_React_Corpse, vocal.ReactCorpse);
            AddSoundCue(AISoundCues.Vocal_React_Blood, vocal.ReactBlood);
            AddSoundCue(AISoundCues.Vocal_React_Trickery, vocal.ReactTrickery);
            AddSoundCue(AISoundCues.Vocal_React_Ally, vocal.ReactAlly);
            AddSoundCue(AISoundCues.Vocal_React_AllyMissing, vocal.ReactAllyMissing);
            AddSoundCue(AISoundCues.Vocal_React_AllyDamage, vocal.ReactAllyDamage);
            AddSoundCue(AISoundCues.Vocal_React_Backstab, vocal.ReactBackstab);
            AddSoundCue(AISoundCues.Vocal_React_Enemy, vocal.ReactEnemy);
            AddSoundCue(AISoundCues.Vocal_React_Player, vocal.ReactPlayer);
            AddSoundCue(AISoundCues.Vocal_React_Player_Traitor, vocal.ReactPlayerTraitor);
            AddSoundCue(AISoundCues.Vocal_React_Player_Disguise, vocal.ReactPlayerDisguise);
            AddSoundCue(AISoundCues.Vocal_React_Player_Warn_Betrayal_Area, vocal.ReactPlayerWarnBetrayalArea);
            AddSoundCue(AISoundCues.Vocal_React_Player_Warn_Betrayal_Area_Exit, vocal.ReactPlayerWarnBetrayalAreaExit);
            AddSoundCue(AISoundCues.Vocal_React_Monster, vocal.ReactMonster);
            AddSoundCue(AISoundCues.Vocal_React_Vermin, vocal.ReactVermin);
            
            // The greeting keys cover three cases: an ally, an ally while the actor is in
            // disguise, and the player in disguise.
            AddSoundCue(AISoundCues.Vocal_Greet_Ally, vocal.GreetAlly);
            AddSoundCue(AISoundCues.Vocal_Greet_Ally_Disguise, vocal.GreetAllyDisguise);
            AddSoundCue(AISoundCues.Vocal_Greet_Player_Disguise, vocal.GreetPlayerDisguise);
            
            // The condition keys are registered here with blind before choke, while the fields
            // declare choke first, so the inspector lists the choke slots first. Choke has an
            // extra Cough key between its loop and its exit.
            AddSoundCue(AISoundCues.Vocal_Condition_Blind_Enter, vocal.ConditionBlindEnter);
            AddSoundCue(AISoundCues.Vocal_Condition_Blind_Loop, vocal.ConditionBlindLoop);
            AddSoundCue(AISoundCues.Vocal_Condition_Blind_Exit, vocal.ConditionBlindExit);
            AddSoundCue(AISoundCues.Vocal_Condition_Choke_Enter, vocal.ConditionChokeEnter);
            AddSoundCue(AISoundCues.Vocal_Condition_Choke_Loop, vocal.ConditionChokeLoop);
            AddSoundCue(AISoundCues.Vocal_Condition_Choke_Cough, vocal.ConditionChokeCough);
            AddSoundCue(AISoundCues.Vocal_Condition_Choke_Exit, vocal.ConditionChokeExit);
            AddSoundCue(AISoundCues.Vocal_Condition_Fire, vocal.ConditionFire);
            AddSoundCue(AISoundCues.Vocal_Condition_Flee, vocal.ConditionFlee);
            AddSoundCue(AISoundCues.Vocal_Condition_Trap, vocal.ConditionTrap);
            
            // The health keys. Pain has plain, light and heavy variants, and death has four
            // variants, two of which use different names on the key and the field side.
            AddSoundCue(AISoundCues.Vocal_Pain, vocal.Pain);
            AddSoundCue(AISoundCues.Vocal_Pain_Light, vocal.PainLight);
            AddSoundCue(AISoundCues.Vocal_Pain_Heavy, vocal.PainHeavy);
            AddSoundCue(AISoundCues.Vocal_Death, vocal.Death);
            AddSoundCue(AISoundCues.Vocal_Death_Gib, vocal.DeathGib);
            // The key Vocal_Death_Gravity reads the field named deathFall, not a field named after
            // gravity. Keep this pairing in mind when renaming either side.
            AddSoundCue(AISoundCues.Vocal_Death_Gravity, vocal.DeathFall);
            // The key Vocal_Death_Silent reads the field named deathQuiet, so the silent death cue
            // is the clip assigned in the Death Quiet slot.
            AddSoundCue(AISoundCues.Vocal_Death_Silent, vocal.DeathQuiet);
        }

        /// <summary>
        /// A plain serializable container, not an asset, so its four loops are stored inside the
        /// library asset and edited inline. It has no logic and only hands its values to
        /// AddDefinedSoundCues through its getters.
        /// </summary>
        [System.Serializable]
        public class AmbientCues
        {
            /// <summary>
            /// Unity serializes these fields by name, so renaming one without FormerlySerializedAs
            /// clears the clip already assigned in existing library assets.
            /// </summary>
            [SerializeField] private SoundAsset sleepLoop;
            [SerializeField] private SoundAsset idleLoop;
            [SerializeField] private SoundAsset alertedLoop;
            [SerializeField] private SoundAsset combatLoop;
            
            /// <summary>
            /// Read-only getters, one per field, which are the only way the registration code
            /// reaches the clips.
            /// </summary>
            public SoundAsset SleepLoop => sleepLoop;
            public SoundAsset IdleLoop => idleLoop;
            public SoundAsset AlertedLoop => alertedLoop;
            public SoundAsset CombatLoop => combatLoop;
        }

        /// <summary>
        /// A serializable container for every vocal slot, stored inline in the library asset. Its
        /// fields set the inspector layout through Header attributes, and its getters supply
        /// AddDefinedSoundCues. Adding a cue means adding a field, a getter and an AddSoundCue
        /// line.
        /// </summary>
        [System.Serializable]
        public class VocalCues
        {
            /// <summary>
            /// These action fields come before any Header, so the inspector shows them at the top
            /// of the group with no section title.
            /// </summary>
            [SerializeField] private SoundAsset actionWakeup;
            [SerializeField] private SoundAsset actionSleep;
            [SerializeField] private SoundAsset actionSniff;
            [SerializeField] private SoundAsset actionEatEnter;
            [SerializeField] private SoundAsset actionEatLoop;
            [SerializeField] private SoundAsset actionEatExit;
            [SerializeField] private SoundAsset actionGrunt;
            [SerializeField] private SoundAsset actionGruntLight;
            [SerializeField] private SoundAsset actionGruntHeavy;
            
            /// <summary>
            /// Header only adds a section title in the inspector. It does not change serialization
            /// or the order in which cues are registered.
            /// </summary>
            [Header("Alert")]
            [SerializeField] private SoundAsset alertZero;
            [SerializeField] private SoundAsset alertZeroSight;
            [SerializeField] private SoundAsset alertZeroHear;
            [SerializeField] private SoundAsset alertOneSight;
            [SerializeField] private SoundAsset alertOneHear;
            [SerializeField] private SoundAsset alertOneSmell;
            [SerializeField] private SoundAsset alertTwoSight;
            [SerializeField] private SoundAsset alertTwoHear;
            [SerializeField] private SoundAsset alertThree;
            
            [Header("Search")]
            [SerializeField] private SoundAsset searchEnter;
            [SerializeField] private SoundAsset searchScanInitial;
            [SerializeField] private SoundAsset searchTaunt;
            [SerializeField] private SoundAsset searchTauntPlayer;
            [SerializeField] private SoundAsset searchFound;
            [SerializeField] private SoundAsset searchFoundPlayer;
            [SerializeField] private SoundAsset searchFail;
            
            [Header("Combat")]
            [SerializeField] private SoundAsset combatEnrage;
            [SerializeField] private SoundAsset combatTauntTarget;
            [SerializeField] private SoundAsset combatPleadTarget;
            [SerializeField] private SoundAsset combatChargeTarget;
            [SerializeField] private SoundAsset combatTargetOutOfReach;
            [SerializeField] private SoundAsset combatTargetLost;
            [SerializeField] private SoundAsset combatAllyDamage;
            [SerializeField] private SoundAsset combatAllyDeath;
            [SerializeField] private SoundAsset combatFriendlyFireAccidental;
            [SerializeField] private SoundAsset combatFriendlyFireUnaccidental;
            [SerializeField] private SoundAsset combatFriendlyFireStartInfight;
            [SerializeField] private SoundAsset combatKillEnemy;
            [SerializeField] private SoundAsset combatKillPlayer;
            [SerializeField] private SoundAsset combatKillVermin;
            [SerializeField] private SoundAsset combatWarnAlly;
            [SerializeField] private SoundAsset combatSniper;
            
            /// <summary>
            /// This one header covers both the three command fields and the three inform fields
            /// that follow the blank line.
            /// </summary>
            [Header("Command/Inform")]
            [SerializeField] private SoundAsset commandAlarm;
            [SerializeField] private SoundAsset commandSearch;
            [SerializeField] private SoundAsset commandAttack;
            
            [SerializeField] private SoundAsset informFoundPlayer;
            [SerializeField] private SoundAsset informFoundSuspicious;
            [SerializeField] private SoundAsset informSensedCombat;
            
            /// <summary>
            /// The inspector shows these react slots in the order they are declared, with
            /// reactPlayerDisguise above reactPlayerTraitor.
            /// </summary>
            [Header("React")]
            [SerializeField] private SoundAsset reactAlert;
            [SerializeField] private SoundAsset reactSuspicious;
            [SerializeField] private SoundAsset reactLightBroken;
            [SerializeField] private SoundAsset reactLightOff;
            [SerializeField] private SoundAsset reactDeviceBroken;
            [SerializeField] private SoundAsset reactDoorOpen;
            [SerializeField] private SoundAsset reactObstacleDoor;
            [SerializeField] private SoundAsset reactCorpse;
            [SerializeField] private SoundAsset reactBlood;
            [SerializeField] private SoundAsset reactTrickery;
            [SerializeField] private SoundAsset reactAlly;
            [SerializeField] private SoundAsset reactAllyMissing;
            [SerializeField] private SoundAsset reactAllyDamage;
            [SerializeField] private SoundAsset reactBackstab;
            [SerializeField] private SoundAsset reactEnemy;
            [SerializeField] private SoundAsset reactPlayer;
            [SerializeField] private SoundAsset reactPlayerDisguise;
            [SerializeField] private SoundAsset reactPlayerTraitor;
            [SerializeField] private SoundAsset reactPlayerWarnBetrayalArea;
            [SerializeField] private SoundAsset reactPlayerWarnBetrayalAreaExit;
            [SerializeField] private SoundAsset reactMonster;
            [SerializeField] private SoundAsset reactVermin;
            
            [Header("Greetings")]
            [SerializeField] private SoundAsset greetAlly;
            [SerializeField] private SoundAsset greetAllyDisguise;
            [SerializeField] private SoundAsset greetPlayerDisguise;
            
            /// <summary>
            /// The choke fields are declared before the blind fields, so the inspector shows the
            /// choke slots first, even though AddDefinedSoundCues registers the blind keys first.
            /// </summary>
            [Header("Condition")]
            [SerializeField] private SoundAsset conditionChokeEnter;
            [SerializeField] private SoundAsset conditionChokeLoop;
            [SerializeField] private SoundAsset conditionChokeCough;
            [SerializeField] private SoundAsset conditionChokeExit;
            [SerializeField] private SoundAsset conditionBlindEnter;
            [SerializeField] private SoundAsset conditionBlindLoop;
            [SerializeField] private SoundAsset conditionBlindExit;
            [SerializeField] private SoundAsset conditionFire;
            [SerializeField] private SoundAsset conditionFlee;
            [SerializeField] private SoundAsset conditionTrap;
            
            /// <summary>
            /// The death slots are declared in the order plain, quiet, gib, fall, which sets their
            /// inspector order. Quiet feeds Vocal_Death_Silent and fall feeds Vocal_Death_Gravity.
            /// </summary>
            [Header("Health")]
            [SerializeField] private SoundAsset pain;
            [SerializeField] private SoundAsset painLight;
            [SerializeField] private SoundAsset painHeavy;
            [SerializeField] private SoundAsset death;
            [SerializeField] private SoundAsset deathQuiet;
            [SerializeField] private SoundAsset deathGib;
            [SerializeField] private SoundAsset deathFall;

            /// <summary>
            /// Expression-bodied getters with no setters. Each returns its backing field as-is,
            /// null when the slot is empty.
            /// </summary>
            public SoundAsset ActionWakeup => actionWakeup;
            public SoundAsset ActionSleep => actionSleep;
            public SoundAsset ActionSniff => actionSniff;
            public SoundAsset ActionEatEnter => actionEatEnter;
            public SoundAsset ActionEatLoop => actionEatLoop;
            public SoundAsset ActionEatExit => actionEatExit;
            public SoundAsset ActionGrunt => actionGrunt;
            public SoundAsset ActionGruntLight => actionGruntLight;
            public SoundAsset ActionGruntHeavy => actionGruntHeavy;

            public SoundAsset AlertZero => alertZero;
            public SoundAsset AlertZeroSight => alertZeroSight;
            public SoundAsset AlertZeroHear => alertZeroHear;
            public SoundAsset AlertOneSight => alertOneSight;
            public SoundAsset AlertOneHear => alertOneHear;
            public SoundAsset AlertOneSmell => alertOneSmell;
            public SoundAsset AlertTwoSight => alertTwoSight;
            public SoundAsset AlertTwoHear => alertTwoHear;
            public SoundAsset AlertThree => alertThree;
            
            /// <summary>
            /// The getter order here has no effect, because AddDefinedSoundCues names each getter
            /// explicitly.
            /// </summary>
            public SoundAsset SearchScanInitial => searchScanInitial;
            public SoundAsset SearchEnter => searchEnter;
            public SoundAsset SearchTaunt => searchTaunt;
            public SoundAsset SearchTauntPlayer => searchTauntPlayer;
            public SoundAsset SearchFound => searchFound;
            public SoundAsset SearchFoundPlayer => searchFoundPlayer;
            public SoundAsset SearchFail => searchFail;
            
            public SoundAsset CombatEnrage => combatEnrage;
            public SoundAsset CombatTauntTarget => combatTauntTarget;
            public SoundAsset CombatPleadTarget => combatPleadTarget;
            public SoundAsset CombatChargeTarget => combatChargeTarget;
            public SoundAsset CombatTargetOutOfReach => combatTargetOutOfReach;
            public SoundAsset CombatTargetLost => combatTargetLost;
            public SoundAsset CombatAllyDamage => combatAllyDamage;
            public SoundAsset CombatAllyDeath => combatAllyDeath;
            public SoundAsset CombatFriendlyFireAccidental => combatFriendlyFireAccidental;
            public SoundAsset CombatFriendlyFireUnaccidental => combatFriendlyFireUnaccidental;
            public SoundAsset CombatFriendlyFireStartInfight => combatFriendlyFireStartInfight;
            public SoundAsset CombatKillEnemy => combatKillEnemy;
            public SoundAsset CombatKillPlayer => combatKillPlayer;
            public SoundAsset CombatKillVermin => combatKillVermin;
            public SoundAsset CombatWarnAlly => combatWarnAlly;
            public SoundAsset CombatSniper => combatSniper;
            
            public SoundAsset CommandAlarm => commandAlarm;
            public SoundAsset CommandSearch => commandSearch;
            public SoundAsset CommandAttack => commandAttack;
            
            public SoundAsset InformFoundPlayer => informFoundPlayer;
            public SoundAsset InformFoundSuspicious => informFoundSuspicious;
            public SoundAsset InformSensedCombat => informSensedCombat;
            
            public SoundAsset ReactAlert => reactAlert;
            public SoundAsset ReactSuspicious => reactSuspicious;
            public SoundAsset ReactLightBroken => reactLightBroken;
            public SoundAsset ReactLightOff => reactLightOff;
            public SoundAsset ReactDeviceBroken => reactDeviceBroken;
            public SoundAsset ReactDoorOpen => reactDoorOpen;
            public SoundAsset ReactObstacleDoor => reactObstacleDoor;
            public SoundAsset ReactCorpse => reactCorpse;
            public SoundAsset ReactBlood => reactBlood;
            public SoundAsset ReactTrickery => reactTrickery;
            public SoundAsset ReactAlly => reactAlly;
            public SoundAsset ReactAllyMissing => reactAllyMissing;
            public SoundAsset ReactAllyDamage => reactAllyDamage;
            public SoundAsset ReactBackstab => reactBackstab;
            public SoundAsset ReactEnemy => reactEnemy;
            public SoundAsset ReactPlayer => reactPlayer;
            public SoundAsset ReactPlayerDisguise => reactPlayerDisguise;
            public SoundAsset ReactPlayerTraitor => reactPlayerTraitor;
            public SoundAsset ReactPlayerWarnBetrayalArea => reactPlayerWarnBetrayalArea;
            public SoundAsset ReactPlayerWarnBetrayalAreaExit => reactPlayerWarnBetrayalAreaExit;
            public SoundAsset ReactMonster => reactMonster;
            public SoundAsset ReactVermin => reactVermin;
            
            public SoundAsset GreetAlly => greetAlly;
            public SoundAsset GreetAllyDisguise => greetAllyDisguise;
            public SoundAsset GreetPlayerDisguise => greetPlayerDisguise;
            
            public SoundAsset ConditionBlindEnter => conditionBlindEnter;
            public SoundAsset ConditionBlindLoop => conditionBlindLoop;
            public SoundAsset ConditionBlindExit => conditionBlindExit;
            public SoundAsset ConditionChokeEnter => conditionChokeEnter;
            public SoundAsset ConditionChokeLoop => conditionChokeLoop;
            public SoundAsset ConditionChokeCough => conditionChokeCough;
            public SoundAsset ConditionChokeExit => conditionChokeExit;
            public SoundAsset ConditionFire => conditionFire;
            public SoundAsset ConditionFlee => conditionFlee;
            public SoundAsset ConditionTrap => conditionTrap;
            
            public SoundAsset Pain => pain;
            public SoundAsset PainLight => painLight;
            public SoundAsset PainHeavy => painHeavy;
            /// <summary>
            /// DeathQuiet and DeathFall are read by the Vocal_Death_Silent and Vocal_Death_Gravity
            /// keys, so changing either getter's name means updating those two registration lines.
            /// </summary>
            public SoundAsset Death => death;
            public SoundAsset DeathQuiet => deathQuiet;
            public SoundAsset DeathGib => deathGib;
            public SoundAsset DeathFall => deathFall;
        }
    }
}
