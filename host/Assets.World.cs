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
    /// <summary>The world's assets: research, and the entities the level's world rows use.</summary>
    internal sealed partial class Assets
    {
        private static ResearchManager Research(GameObject root) =>
            Add<ResearchManager>(root,
                ("researchAtlas", Asset<ResearchEntryAtlas>("Research Entries")),
                ("researchSerumAtlas", Asset<ResearchSerumAtlas>("Research Serums")),
                ("researchSubstanceAtlas", Asset<ResearchSubstanceAtlas>("Research Substances")),
                ("researchItemLogText", ItemText("Research Item", "RESEARCH_ITEM")),
                ("duplicateResearchLogText", ItemText("Research Duplicate", "RESEARCH_DUPLICATE")),
                ("researchFormulaLogText", ItemText("Research Formula", "RESEARCH_FORMULA")),
                ("researchCompleteLogText", ItemText("Research Complete", "RESEARCH_COMPLETE")),
                ("researchPassiveLogText", ItemText("Research Passive", "RESEARCH_PASSIVE")));
    }
}
