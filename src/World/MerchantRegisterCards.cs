/*
 * Shows a number of up to six digits on a row of cards that slide down out of view and back up
 * when the value changes. SetValue hides every card and starts a retract. Update moves the cards
 * toward their rest heights each frame. When the retract finishes, it writes the new digits to the
 * cards' atlas tiles, marks which cards show, and runs an extend back to idle. A sound plays once
 * at the start of each retract.
 */
using UnityEngine;

using Elnevel.Sound;

namespace Elnevel.World
{
    public class MerchantRegisterCards : MonoBehaviour
    {
        [System.Serializable]
        private class RegisterCard
        {
            public Transform Transform => transform;
            public bool Visible => visible;

            [SerializeField]
            private TextureAtlas atlas = null;
            [SerializeField]
            private Transform transform = null;

            private bool visible = true;

            public void SetVisibility(bool visible)
            {
                this.visible = visible;
            }

            /// <summary>
            /// Picks a tile from an atlas laid out five tiles per row. For example, 7 gives column
            /// 2 and row 1, so digits 0 to 4 sit on row 0 and 5 to 9 on row 1.
            /// </summary>
            public void SetValue(int value)
            {
                int x = value%5;
                int y = value/5;
                atlas.SetTextureIndex(x, y);
            }
        }

        private enum AnimationState
        {
            Idle,
            Retracting,
            Extending
        }

        [SerializeField]
        private Transform cardContainer = null;
        [SerializeField]
        private RegisterCard[] cards = null;
        /// <summary>
        /// The local y of a hidden card. A shown card rests at y 0.
        /// </summary>
        [SerializeField]
        private float inactiveYOffset = -0.3f;
        [SerializeField]
        private AnimationCurve animCurve = null;
        [SerializeField]
        private float animationTime = 0.25f;
        [SerializeField]
        private SoundSource soundSource = null;

        private AnimationState animationState = AnimationState.Idle;
        private float animationTimer = 0f;
        /// <summary>
        /// The value to draw once the current retract ends.
        /// </summary>
        private int nextValue = 0;

        /// <summary>
        /// Every card starts hidden and is placed at the hidden height at once, with no animation.
        /// </summary>
        private void Start()
        {
            for(int i = 0; i<cards.Length; i++)
            {
                RegisterCard card = cards[i];
                card.SetVisibility(false);
                Vector3 lPos = card.Transform.localPosition;
                lPos.y = card.Visible ? 0f : inactiveYOffset;
                card.Transform.localPosition = lPos;
            }
        }

        public void SetValue(int value)
        {
            nextValue = value;
            foreach(RegisterCard card in cards)
            {
                card.SetVisibility(false);
            }

            // A call during a retract only updates nextValue and restarts neither the timer nor
            // the sound, so the latest value is the one drawn. A call while extending turns it
            // back into a retract from the cards' present heights.
            if(animationState != AnimationState.Retracting)
            {
                animationTimer = 0f;
                animationState = AnimationState.Retracting;

                if(soundSource)
                {
                    soundSource.Play();
                }
            }
        }

        private void Update()
        {
            if(animationState == AnimationState.Idle) { return; }

            animationTimer += Time.deltaTime;
            float t = animCurve.Evaluate(Mathf.Clamp01(animationTimer/animationTime));

            for(int i = 0; i<cards.Length; i++)
            {
                RegisterCard card = cards[i];
                Vector3 lPos = card.Transform.localPosition;
                Vector3 newPos = lPos;
                newPos.y = card.Visible ? 0f : inactiveYOffset;
                // Blends from the present position rather than a fixed start, so each frame closes
                // part of the remaining gap. A card reaches its rest height on a frame where the
                // curve gives 1.
                card.Transform.localPosition = Vector3.Lerp(lPos, newPos, t);
            }

            if(animationTimer>=animationTime)
            {
                switch(animationState)
                {
                    case AnimationState.Retracting:
                        // The value is zero-padded to six characters. For example, 4070 becomes
                        // "004070": cards 0 and 1 stay hidden, and cards 2 to 5 show 4, 0, 7, 0,
                        // because zeros after the first nonzero digit are shown. A value of 0
                        // leaves every card hidden.
                        string nextValueString = nextValue.ToString("000000");
                        bool showZeroes = false;

                        // Only the first six characters are read, so 1234567 shows 123456, and at
                        // least six cards are needed. For a negative value the leading minus fails
                        // to parse, so that card keeps its old tile and stays hidden.
                        for(int i = 0; i<6; i++)
                        {
                            if(int.TryParse(nextValueString[i].ToString(), out int digit))
                            {
                                cards[i].SetValue(digit);
                                if(showZeroes==false)
                                {
                                    showZeroes = digit>0;
                                }
                                cards[i].SetVisibility(showZeroes);
                            }
                        }

                        animationState = AnimationState.Extending;
                        break;

                    // The extend is done, and the cards stay at rest until the next SetValue.
                    case AnimationState.Extending:
                        animationState = AnimationState.Idle;
                        break;
                }

                // Resets the timer for the next phase, whichever it is.
                animationTimer = 0f;
            }
        }
    }
}
