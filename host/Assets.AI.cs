using System;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Levels;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Research;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.UI.Journal;
using Elnevel.Utility;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The AI's assets: the guard.</summary>
    internal sealed partial class Assets
    {
        private EntityConfig Guard()
        {
            GuardConfig = Asset<AIEntityConfig>("ai_guard", ("entityId", "ai_guard"), ("entityType", EntityTypes.AI), ("localizationId", "AI_GUARD"));
            return GuardConfig;
        }

        private AIFactionTable Factions()
        {
            PlayerFaction = Asset<AIFaction>("Player");
            GuardFaction = Asset<AIFaction>("Guards");
            var players = Asset<AIFactionGroup>("Player Group", ("groupId", "player"), ("factions", new[] { PlayerFaction }));
            var guards = Asset<AIFactionGroup>("Guard Group", ("groupId", "guards"), ("factions", new[] { GuardFaction }));
            var enemies = Asset<AIFactionRelationship>("Guards vs Player", ("factionGroupA", guards), ("factionGroupB", players),
                ("relationType", AIRelationType.Enemy));
            return Asset<AIFactionTable>("Faction Table", ("relationships", new[] { enemies }),
                ("aiFactions", new[] { PlayerFaction, GuardFaction }), ("playerFaction", PlayerFaction));
        }
    }
}
