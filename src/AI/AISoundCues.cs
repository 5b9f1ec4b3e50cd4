/*
 * Holds named sound cues shared across AI code, each built once in the static initializer from a
 * fixed id string. The fields are public and not readonly, so reassigning one changes the cue
 * every caller sees. An AISoundCueGlobalLibrary keys its settings by PropertyName built from id
 * strings listed in assets, and looks a cue up through its CuePropertyName. Asset entries must
 * therefore use these id strings, copied as written, not the field names.
 */
using Elnevel.Entity.Sound;

namespace Elnevel.AI
{
	public static class AISoundCues
	{
		/// <summary>
		/// Ambient cues, one per AI awareness state: sleeping, idle, alerted and in combat. Their
		/// ids share the ambient_ prefix, so an asset entry can group them by listing each id.
		/// </summary>
		public static EntitySoundCue Ambient_Sleep = new EntitySoundCue("ambient_sleep");
		public static EntitySoundCue Ambient_Idle = new EntitySoundCue("ambient_idle");
		public static EntitySoundCue Ambient_Alerted = new EntitySoundCue("ambient_alerted");
		public static EntitySoundCue Ambient_Combat = new EntitySoundCue("ambient_combat");

		/// <summary>
		/// One-off action vocals. Eating has separate enter, loop and exit cues, so a caller plays
		/// enter once, repeats loop for as long as the action lasts, and plays exit when it ends.
		/// Grunt has plain, light and heavy variants.
		/// </summary>
		public static EntitySoundCue Vocal_Action_Wakeup = new EntitySoundCue("vocal_action_wakeup");
		public static EntitySoundCue Vocal_Action_Sleep = new EntitySoundCue("vocal_action_sleep");
		public static EntitySoundCue Vocal_Action_Sniff = new EntitySoundCue("vocal_action_sniff");
		public static EntitySoundCue Vocal_Action_Eat_Enter = new EntitySoundCue("vocal_action_eat_enter");
		public static EntitySoundCue Vocal_Action_Eat_Loop = new EntitySoundCue("vocal_action_eat_loop");
		public static EntitySoundCue Vocal_Action_Eat_Exit = new EntitySoundCue("vocal_action_eat_exit");
		public static EntitySoundCue Vocal_Action_Grunt = new EntitySoundCue("vocal_action_grunt");
		public static EntitySoundCue Vocal_Action_GruntLight = new EntitySoundCue("vocal_action_gruntLight");
		public static EntitySoundCue Vocal_Action_GruntHeavy = new EntitySoundCue("vocal_action_gruntHeavy");

		/// <summary>
		/// Alert vocals by level and by sense. Level zero has a general cue plus sight and hearing.
		/// Levels one and two add smell. Level three has a single cue with no sense variants, so a
		/// caller choosing by sense must handle that gap.
		/// </summary>
		public static EntitySoundCue Vocal_AlertZero = new EntitySoundCue("vocal_alertZero");
		public static EntitySoundCue Vocal_AlertZero_Sight = new EntitySoundCue("vocal_alertZero_sight");
		public static EntitySoundCue Vocal_AlertZero_Hear = new EntitySoundCue("vocal_alertZero_hear");

		public static EntitySoundCue Vocal_AlertOne_Sight = new EntitySoundCue("vocal_alertOne_sight");
		public static EntitySoundCue Vocal_AlertOne_Hear = new EntitySoundCue("vocal_alertOne_hear");
		public static EntitySoundCue Vocal_AlertOne_Smell = new EntitySoundCue("vocal_alertOne_smell");

		public static EntitySoundCue Vocal_AlertTwo_Sight = new EntitySoundCue("vocal_alertTwo_sight");
		public static EntitySoundCue Vocal_AlertTwo_Hear = new EntitySoundCue("vocal_alertTwo_hear");
		public static EntitySoundCue Vocal_AlertTwo_Smell = new EntitySoundCue("vocal_alertTwo_smell");

		public static EntitySoundCue Vocal_AlertThree = new EntitySoundCue("vocal_alertThree");

		/// <summary>
		/// Broadcast vocals, one per alert level from zero to three. They are distinct cues from
		/// the alert cues above, so an asset can give them their own cooldown and priority.
		/// </summary>
		public static EntitySoundCue Vocal_Broadcast_AlertZero = new EntitySoundCue("vocal_broadcast_alertZero");
		public static EntitySoundCue Vocal_Broadcast_AlertOne = new EntitySoundCue("vocal_broadcast_alertOne");
		public static EntitySoundCue Vocal_Broadcast_AlertTwo = new EntitySoundCue("vocal_broadcast_alertTwo");
		public static EntitySoundCue Vocal_Broadcast_AlertThree = new EntitySoundCue("vocal_broadcast_alertThree");

		/// <summary>
		/// Search flow vocals: entering a search, an initial scan, taunts, finding something, and
		/// failing. Taunt and found each have a general cue and a player-specific cue.
		/// </summary>
		public static EntitySoundCue Vocal_Search_Enter = new EntitySoundCue("vocal_search_enter");
		public static EntitySoundCue Vocal_Search_ScanInitial = new EntitySoundCue("vocal_search_scanInitial");
		public static EntitySoundCue Vocal_Search_Taunt = new EntitySoundCue("vocal_search_taunt");
		public static EntitySoundCue Vocal_Search_TauntPlayer = new EntitySoundCue("vocal_search_tauntPlayer");
		public static EntitySoundCue Vocal_Search_Found = new EntitySoundCue("vocal_search_found");
		public static EntitySoundCue Vocal_Search_FoundPlayer = new EntitySoundCue("vocal_search_foundPlayer");
		public static EntitySoundCue Vocal_Search_Fail = new EntitySoundCue("vocal_search_fail");

		/// <summary>
		/// Command vocals for alarm, search and attack, followed by inform vocals for finding the
		/// player, finding something suspicious and sensing combat.
		/// </summary>
		public static EntitySoundCue Vocal_Command_Alarm = new EntitySoundCue("vocal_command_alarm");
		public static EntitySoundCue Vocal_Command_Search = new EntitySoundCue("vocal_command_search");
		public static EntitySoundCue Vocal_Command_Attack = new EntitySoundCue("vocal_command_attack");

		public static EntitySoundCue Vocal_Inform_FoundPlayer = new EntitySoundCue("vocal_inform_foundPlayer");
		public static EntitySoundCue Vocal_Inform_FoundSuspicious = new EntitySoundCue("vocal_inform_foundSuspicious");
		public static EntitySoundCue Vocal_Inform_SensedCombat = new EntitySoundCue("vocal_inform_sensedCombat");

		/// <summary>
		/// Combat vocals. The id of Vocal_Combat_WarnAlly is vocal_combat_commandWarnAlly, which
		/// differs from the field name, so any asset keyed by string must use that id. Friendly
		/// fire has accidental, unaccidental and start-infight variants, and kills are split into
		/// enemy, player and vermin.
		/// </summary>
		public static EntitySoundCue Vocal_Combat_Enrage = new EntitySoundCue("vocal_combat_enrage");
		public static EntitySoundCue Vocal_Combat_TauntTarget = new EntitySoundCue("vocal_combat_tauntTarget");
		public static EntitySoundCue Vocal_Combat_PleadTarget = new EntitySoundCue("vocal_combat_pleadTarget");
		public static EntitySoundCue Vocal_Combat_ChargeTarget = new EntitySoundCue("vocal_combat_chargeTarget");
		public static EntitySoundCue Vocal_Combat_TargetOutOfReach = new EntitySoundCue("vocal_combat_targetOutOfReach");
		public static EntitySoundCue Vocal_Combat_TargetLost = new EntitySoundCue("vocal_combat_targetLost");
		public static EntitySoundCue Vocal_Combat_ThrowBomb = new EntitySoundCue("vocal_combat_throwBomb");
		public static EntitySoundCue Vocal_Combat_AllyDamage = new EntitySoundCue("vocal_combat_allyDamage");
		public static EntitySoundCue Vocal_Combat_AllyDeath = new EntitySoundCue("vocal_combat_allyDeath");
		public static EntitySoundCue Vocal_Combat_FriendlyFire_Accidental = new EntitySoundCue("vocal_combat_friendlyFire_accidental");
		public static EntitySoundCue Vocal_Combat_FriendlyFire_Unaccidental = new EntitySoundCue("vocal_combat_friendlyFire_unaccidental");
		public static EntitySoundCue Vocal_Combat_FriendlyFire_StartInfight = new EntitySoundCue("vocal_combat_friendlyFire_startInfight");
		public static EntitySoundCue Vocal_Combat_KillEnemy = new EntitySoundCue("vocal_combat_killEnemy");
		public static EntitySoundCue Vocal_Combat_KillPlayer = new EntitySoundCue("vocal_combat_killPlayer");
		public static EntitySoundCue Vocal_Combat_KillVermin = new EntitySoundCue("vocal_combat_killVermin");
		public static EntitySoundCue Vocal_Combat_WarnAlly = new EntitySoundCue("vocal_combat_commandWarnAlly");
		public static EntitySoundCue Vocal_Combat_Sniper = new EntitySoundCue("vocal_combat_sniper");

		/// <summary>
		/// Reaction vocals for things an AI notices: world changes such as doors, devices, lights
		/// and power; evidence such as corpses, blood and bombs; allies; and other actors. The
		/// player reaction has disguise, traitor and betrayal-area variants. The betrayal-area
		/// warning has its own exit cue.
		/// </summary>
		public static EntitySoundCue Vocal_React_Alert = new EntitySoundCue("vocal_react_alert");
		public static EntitySoundCue Vocal_React_Alarm = new EntitySoundCue("vocal_react_alarm");
		public static EntitySoundCue Vocal_React_Suspicious = new EntitySoundCue("vocal_react_suspicious");
		public static EntitySoundCue Vocal_React_ObjectMissing = new EntitySoundCue("vocal_react_objectMissing");
		public static EntitySoundCue Vocal_React_DoorOpen = new EntitySoundCue("vocal_react_doorOpen");
		public static EntitySoundCue Vocal_React_Obstacle_Door = new EntitySoundCue("vocal_react_obstacle_door");
		public static EntitySoundCue Vocal_React_DeviceBroken = new EntitySoundCue("vocal_react_deviceBroken");
		public static EntitySoundCue Vocal_React_LightBroken = new EntitySoundCue("vocal_react_lightBroken");
		public static EntitySoundCue Vocal_React_LightOff = new EntitySoundCue("vocal_react_lightOff");
		public static EntitySoundCue Vocal_React_PowerOff = new EntitySoundCue("vocal_react_powerOff");
		public static EntitySoundCue Vocal_React_Corpse = new EntitySoundCue("vocal_react_corpse");
		public static EntitySoundCue Vocal_React_Blood = new EntitySoundCue("vocal_react_blood");
		public static EntitySoundCue Vocal_React_Bomb = new EntitySoundCue("vocal_react_bomb");
		public static EntitySoundCue Vocal_React_Trickery = new EntitySoundCue("vocal_react_trickery");
		public static EntitySoundCue Vocal_React_Ally = new EntitySoundCue("vocal_react_ally");
		public static EntitySoundCue Vocal_React_AllyMissing = new EntitySoundCue("vocal_react_allyMissing");
		public static EntitySoundCue Vocal_React_AllyDamage = new EntitySoundCue("vocal_react_allyDamage");
		public static EntitySoundCue Vocal_React_Backstab = new EntitySoundCue("vocal_react_backstab");
		public static EntitySoundCue Vocal_React_Enemy = new EntitySoundCue("vocal_react_enemy");
		public static EntitySoundCue Vocal_React_Player = new EntitySoundCue("vocal_react_player");
		public static EntitySoundCue Vocal_React_Player_Disguise = new EntitySoundCue("vocal_react_player_disguise");
		public static EntitySoundCue Vocal_React_Player_Traitor = new EntitySoundCue("vocal_react_player_traitor");
		public static EntitySoundCue Vocal_React_Player_Warn_Betrayal_Area = new EntitySoundCue("vocal_react_player_warn_betrayal_area");
		public static EntitySoundCue Vocal_React_Player_Warn_Betrayal_Area_Exit = new EntitySoundCue("vocal_react_player_warn_betrayal_area_exit");
		public static EntitySoundCue Vocal_React_Monster = new EntitySoundCue("vocal_react_monster");
		public static EntitySoundCue Vocal_React_Vermin = new EntitySoundCue("vocal_react_vermin");

		/// <summary>
		/// Greeting vocals toward an ally, an ally in disguise, or the player in disguise.
		/// </summary>
		public static EntitySoundCue Vocal_Greet_Ally = new EntitySoundCue("vocal_greet_ally");
		public static EntitySoundCue Vocal_Greet_Ally_Disguise = new EntitySoundCue("vocal_greet_ally_disguise");
		public static EntitySoundCue Vocal_Greet_Player_Disguise = new EntitySoundCue("vocal_greet_player_disguise");

		/// <summary>
		/// Condition vocals. Blind and choke use enter, loop and exit cues like eating, and choke
		/// adds a cough. Fire, flee and trap are single cues.
		/// </summary>
		public static EntitySoundCue Vocal_Condition_Blind_Enter = new EntitySoundCue("vocal_condition_blind_enter");
		public static EntitySoundCue Vocal_Condition_Blind_Loop = new EntitySoundCue("vocal_condition_blind_loop");
		public static EntitySoundCue Vocal_Condition_Blind_Exit = new EntitySoundCue("vocal_condition_blind_exit");
		public static EntitySoundCue Vocal_Condition_Choke_Enter = new EntitySoundCue("vocal_condition_choke_enter");
		public static EntitySoundCue Vocal_Condition_Choke_Loop = new EntitySoundCue("vocal_condition_choke_loop");
		public static EntitySoundCue Vocal_Condition_Choke_Cough = new EntitySoundCue("vocal_condition_choke_cough");
		public static EntitySoundCue Vocal_Condition_Choke_Exit = new EntitySoundCue("vocal_condition_choke_exit");
		public static EntitySoundCue Vocal_Condition_Fire = new EntitySoundCue("vocal_condition_fire");
		public static EntitySoundCue Vocal_Condition_Flee = new EntitySoundCue("vocal_condition_flee");
		public static EntitySoundCue Vocal_Condition_Trap = new EntitySoundCue("vocal_condition_trap");
		/// <summary>
		/// Pain has plain, light and heavy variants. Death has plain, gib, gravity and silent
		/// variants.
		/// </summary>
		public static EntitySoundCue Vocal_Pain = new EntitySoundCue("vocal_pain");
		public static EntitySoundCue Vocal_Pain_Light = new EntitySoundCue("vocal_pain_light");
		public static EntitySoundCue Vocal_Pain_Heavy = new EntitySoundCue("vocal_pain_heavy");
		public static EntitySoundCue Vocal_Death = new EntitySoundCue("vocal_death");
		public static EntitySoundCue Vocal_Death_Gib = new EntitySoundCue("vocal_death_gib");
		public static EntitySoundCue Vocal_Death_Gravity = new EntitySoundCue("vocal_death_gravity");
		public static EntitySoundCue Vocal_Death_Silent = new EntitySoundCue("vocal_death_silent");
	}
}
