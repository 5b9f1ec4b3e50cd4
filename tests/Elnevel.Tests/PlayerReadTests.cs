using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.UI;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The level's note and map on the board behind the player's start: read with the interact key; the map kept in the journal.</summary>
    public class PlayerReadTests
    {
        /// <summary>A fresh level, the player turned round to face the board behind his start (-x).</summary>
        internal static PlayerEntity FacingBack()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("NOTARGET 1");
            Turn(180f);
            return p;
        }

        [Fact]
        public void InteractReadsTheNoteAndShowsItsText()
        {
            PlayerEntity p = FacingBack();
            Assert.True(p.Interact.HasSelection, "the note ahead is selected");
            Game.Console("!press F", 10);
            Assert.Equal(PlayerControlModes.Examine, p.Control.ControlMode);
            Assert.Contains(Game.Console("!look"), l => l.Contains("The cellar key hangs behind the clock"));
            Game.Console("!press F", 40);
            Assert.False(p.Interact.IsExamining);
            Assert.DoesNotContain(Game.Console("!look"), l => l.Contains("The cellar key"));
            Assert.Equal(PlayerControlModes.FirstPerson, p.Control.ControlMode);
            PlayerRig.Command("NOTARGET 0");
        }
    
        /// <summary>The note's window at a canvas scale other than one (another resolution): its background is as wide as the note.</summary>
        [Fact]
        public void TheNoteBackgroundIsAsWideAsTheNoteAtAnyCanvasScale()
        {
            PlayerEntity p = FacingBack();
            Game.Console("!press F", 10);   // read once, so that the window is made
            Game.Console("!press F", 40);
            var scaler = (UnityEngine.UI.CanvasScaler)Get(p.Interact.ReadableWindow, "canvasScaler");
            scaler.scaleFactor = 2f;
            try
            {
                Game.Console("!press F", 10);
                float widest = 0f;
                foreach (RectTransform rect in p.Interact.ReadableWindow.CurrentlyActiveUI.GetComponentsInChildren<RectTransform>())
                    widest = Mathf.Max(widest, rect.rect.width);
                Assert.True(widest > 0f);
                Assert.Equal(widest, ((RectTransform)Get(p.Interact.ReadableWindow, "background")).rect.width);
                Game.Console("!press F", 40);
            }
            finally
            {
                scaler.scaleFactor = 1f;
                PlayerRig.Command("NOTARGET 0");
            }
        }

        /// <summary>Turns the view by the given degrees to the right (the host's mouse gives 0.05 degrees a pixel).</summary>
        internal static void Turn(float degrees) => Game.Console($"!mouse {degrees:0.##} 0 20", 10);

        [Fact]
        public void AMapReadIsKeptInTheJournalAndTheMapKeyOpensItAgain()
        {
            PlayerEntity p = FacingBack();
            PlayerRig.Command("GIVE item_luggage");
            Turn(31.2f);   // the map, beside the note
            Game.Console("!press F", 10);
            Assert.Contains(Game.Console("!look"), l => l.Contains("window Readable Window"));
            Game.Console("!press F", 40);
            Assert.False(GameObject.Find("map_grounds"), "the map is taken from the board");
            Assert.True(p.Equipment.HasReadable("MAP_GROUNDS"), "and kept in the journal");

            Game.Console("!press M", 10);
            Assert.True(p.Interact.IsExamining);
            Game.Console("!press M", 40);
            Assert.False(p.Interact.IsExamining);
            PlayerRig.Command("NOTARGET 0");
        }

        [Fact]
        public void TheCellarKeyBehindTheClockIsPickedUpAndOpensTheCellarDoor()
        {
            PlayerEntity p = FacingBack();
            AVRig.Walk("D", at => at.z >= 9.15f);   // along the board and the shelf, to the clock
            Assert.True(p.Interact.HasSelection, "the key behind the clock is selected");
            Vector3 stood = p.transform.position;
            Game.Console("!press F", 90);   // it flies to him for about 60 frames
            Assert.False(GameObject.Find("Cellar Key"), "the key is taken");
            Assert.True(Vector3.Distance(stood, p.transform.position) < 0.05f, $"the key flies to him without moving him ({stood} -> {p.transform.position})");
            Assert.Contains(Game.Look(), l => l.StartsWith("[screen] text ") && l.Contains(": Picked up "));

            int opened = WorldRig.Count("door_opened");
            Turn(180f);         // facing the rows (+x) again
            WorldRig.At(14f);   // before the cellar door
            WorldRig.F();       // the first use unlocks, the next one opens
            WorldRig.F();
            Assert.Equal(opened + 1, WorldRig.Count("door_opened"));
            WorldRig.End();
        }

        /// <summary>The library finds the map as a readable, and not the note as a map.</summary>
        [Fact]
        public void TheNoteIsNotFoundAsAMap()
        {
            Game.Boot();
            Assert.True(EntityManager.TryFindEntityType("map_grounds", out ReadableConfig _));
            Assert.False(EntityManager.TryFindEntityType("readable_note_cellar", out MapConfig map));
            Assert.Null(map);
        }

        [Fact]
        public void AKeptMapIsStillAMapAfterASaveIsLoaded()
        {
            FacingBack();
            PlayerRig.Command("GIVE item_luggage");
            Turn(31.2f);   // the map, beside the note
            Game.Console("!press F", 10);
            Game.Console("!press F", 40);
            try
            {
                Assert.Contains(PlayerRig.Command("SAVEGAME 1"), l => l.Contains("Saving the game in slot 1."));
                Game.Frames(3);
                Assert.Contains(PlayerRig.Command("LOADGAME 1"), l => l.Contains("Loading the saved game in slot 1."));
                Game.Frames(60);
                PlayerRig.CloseConsole();
                PlayerEntity p = PlayerRig.Player;
                Assert.True(p.Equipment.HasReadable("MAP_GROUNDS"), "the map is in the loaded journal");
                Assert.True(p.Equipment.TryGetOrCreateJournal(out Entity.Items.PlayerJournal journal) && journal.HasReadableFlags(ReadableFlags.Map), "kept as a map");
                Assert.False(journal.HasReadableFlags(ReadableFlags.Document), "not as a document");
                Game.Console("!press M", 10);
                Assert.True(p.Interact.IsExamining, "M opens the loaded map");
                Assert.Contains(Game.Console("!look"), l => l.Contains("window Readable Window"));
                Game.Console("!press M", 40);
            }
            finally
            {
                PlayerRig.Command("NOTARGET 0");
            }
        }
    }
}
