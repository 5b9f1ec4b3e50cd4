/*
 * Builds and updates the anatomy diagram of one research entry, with one element per researchable
 * part whose item configs match an entity recorded in the research data. Elements are created from
 * a prefab on first need and cached by ResearchItemIdentifier, so each part has one element
 * however often the diagram updates. The research data also remembers which parts were already
 * animated. A part therefore fades in the first time it appears and is shown at full alpha
 * afterwards. SetResearchData must be called before UpdateDiagram, which otherwise does nothing.
 */
using System.Collections.Generic;
using Elnevel.Entity.Items;
using Elnevel.Research;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.UI;

// ReSharper disable InconsistentNaming

namespace Elnevel.UI.Journal
{
    public class JournalAnatomyDiagram : UIWindow
    {
        [Header("UI")]
        [SerializeField] private JournalDiagramElement anatomyElement;
        [SerializeField] private VerticalLayoutGroup layoutGroup;
        [SerializeField] private float elementFadeInTime = 1f;
        [SerializeField] private float elementFadeInDelay;
        [SerializeField] private bool autoBuild;
        [SerializeField] private SoundAsset diagramSound;
        [SerializeField] private SoundSource soundSource; 

        private bool hasBuilt;
        private ResearchData researchData;
        private List<JournalDiagramElement> elementList;
        /// <summary>
        /// Maps each part identifier to its element; elementList holds the same elements in
        /// creation order.
        /// </summary>
        private Dictionary<ResearchItemIdentifier, JournalDiagramElement> elementDict;

        private ResearchManager ResearchManager => GameManager.ResearchManager;

        protected override void OnInitialize()
        {
            elementList = new List<JournalDiagramElement>();
            elementDict = new Dictionary<ResearchItemIdentifier, JournalDiagramElement>();
        }

        public void SetResearchData(ResearchData data)
        {
            researchData = data;
        }

        /// <summary>
        /// Returns true as soon as any of the part's item configs has an entity id recorded in the
        /// given research data; a part with no item configs is never shown.
        /// </summary>
        private bool ShouldShowElement(ResearchItemProperty property, ResearchData researchData)
        {
            int configCount = property.ItemConfigs.Length;
            if (configCount > 0)
            {
                for (int i = 0; i < configCount; i++)
                {
                    var config = property.ItemConfigs[i];
                    if (researchData.HasEntityId(config.EntityId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public bool TryGetOrCreateElement(ResearchItemProperty property, out JournalDiagramElement element)
        {
            TryInitialize();

            bool success = false;
            var identifier = property.Identifier;
            if (elementDict.TryGetValue(identifier, out element))
            {
                success = true;
            }
            else
            {
                if (anatomyElement)
                {
                    // The part's diagram sprite is put on image 0 only at creation; a cached
                    // element keeps the sprite it was given then.
                    element = Instantiate(anatomyElement, tr);

                    if (property.DiagramSprite)
                    {
                        element.SetImageSprite(0, property.DiagramSprite);
                    }
                    
                    elementDict.Add(identifier, element);
                    elementList.Add(element);

                    success = true;
                }
                else
                {
                    // Without a prefab nothing can be created, so the out value is null and the
                    // caller skips the part.
                    element = null;
                }
            }

            return success;
        }
        
        /// <summary>
        /// Sets playSound to true when at least one part appears for the first time during this
        /// call, leaving it to the caller to play one sound per update.
        /// </summary>
        public void UpdateDiagram(out bool playSound)
        {
            playSound = false;
            
            if (researchData == null)
            {
                return;
            }
            
            string researchId = researchData.researchId;
            if (ResearchManager.TryGetResearchEntry(researchId, out var entry))
            {
                int propertyCount = entry.ResearchPropertyCount;
                if (propertyCount > 0)
                {
                    for (int i = 0; i < propertyCount; i++)
                    {
                        var property = entry.Researchables[i];
                        var identifier = property.Identifier;
                        if (ShouldShowElement(property, researchData)
                            && TryGetOrCreateElement(property, out var element))
                        {
                            // A part recorded on an earlier update goes straight to full alpha. A
                            // new part fades in after elementFadeInDelay over elementFadeInTime
                            // and is then recorded, so the next update shows it without the fade.
                            if (researchData.HasDiagramIdentifier(identifier))
                            {
                                element.SetAlpha(1f);
                            }
                            else
                            {
                                element.FadeIn(elementFadeInDelay, elementFadeInTime);
                                researchData.AddDiagramIdentifier(identifier);
                                playSound = true;
                            }
                        }
                    }
                }
            }
        }
    }
}
