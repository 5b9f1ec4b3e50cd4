using System;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.UI;
using Elnevel.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>
    /// The player's things in the level: x 0..3 near z = 6, behind the player's start (he turns
    /// round to face -x). A board at x = 2.3 holds the note (z = 6) and the map (z = 7); a crate
    /// stands on a shelf at z = 8.
    /// </summary>
    internal static partial class Scenes
    {
        private static void BuildPlayerThings()
        {
            GameObject board = Go("Notice Board", null, new Vector3(2.25f, 1.5f, 6.5f));
            // furniture stands on Default, as the floor does: it holds things up without blocking a reach to them
            board.layer = LayerMask.NameToLayer("Default");
            board.AddComponent<BoxCollider>().size = new Vector3(0.1f, 1.2f, 2f);
            Readable(assets.Note, "NOTE_CELLAR", new Vector3(2.35f, 1.6f, 6f), false);
            Readable(assets.Map, "MAP_GROUNDS", new Vector3(2.35f, 1.6f, 7f), true);

            GameObject shelf = Go("Shelf", null, new Vector3(2.6f, 0.7f, 8f));
            shelf.layer = LayerMask.NameToLayer("Default");
            shelf.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.4f, 0.8f);
            UnityEngine.Object.Instantiate(assets.Crate.Prefab.gameObject, new Vector3(2.6f, 1.6f, 8f), Quaternion.identity).name = "Crate";
        }

        /// <summary>A sheet pinned to the board facing +x, read with the interact key; a kept one goes into the journal.</summary>
        private static ReadableEntity Readable(ReadableConfig config, string contentId, Vector3 position, bool keep)
        {
            GameObject go = Go(config.EntityId, null, position);
            go.SetActive(false);
            GameObject modelGo = Go("Model", go.transform);
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var sheet = modelGo.AddComponent<BoxCollider>();
            sheet.size = new Vector3(0.02f, 0.4f, 0.4f);
            var model = Add<EntityModel>(modelGo, ("collider", sheet), ("interaction", Add<InteractiveBehaviour>(modelGo)));
            var readable = Add<ReadableEntity>(go, ("config", config), ("model", model), ("contentId", contentId),
                ("storeInJournal", keep), ("createInputEvents", true));
            go.SetActive(true);
            return readable;
        }
    }
}
