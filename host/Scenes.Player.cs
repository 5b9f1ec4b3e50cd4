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
    /// <summary>The player's things in the level: x 0..3 near z = 6.</summary>
    internal static partial class Scenes
    {
        private static void BuildPlayerThings()
        {
        }
    }
}
