using System;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>Seasonal content and per-object difficulty modifiers in the level: x 0..3, z 9..12.</summary>
    internal static partial class Scenes
    {
        private static void BuildSeasonalAndDifficulty()
        {
        }
    }
}
