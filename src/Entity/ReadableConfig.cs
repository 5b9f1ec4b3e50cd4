/*
 * Configuration for readable objects: the readable type, whether to show a title, the text entry
 * to display, and sounds for opening and for turning pages forward or back. ReadableType has a
 * protected setter, so subclasses such as MapConfig can set the type from code.
 */
using UnityEngine;
using Elnevel.UI;
using Elnevel.Sound;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = nameof(ReadableConfig), menuName = "Entity/Interaction/Readable")]
    public class ReadableConfig : EntityConfig
    {
        [SerializeField] private ReadableTypes readableType;
        [SerializeField] private bool showTitle;

        [Header("Content")]
        [SerializeField] private TextEntryAsset textAsset;

        [Header("FX")]
        [SerializeField] private SoundAsset openSound;
        [SerializeField] private SoundAsset pageTurnForwardSound;
        [SerializeField] private SoundAsset pageTurnBackSound;

        public ReadableTypes ReadableType { get { return readableType; } protected set { readableType = value; } }
        public bool ShowTitle { get { return showTitle; } }
        public TextEntryAsset TextAsset { get { return textAsset; } }

        public SoundAsset OpenSound { get { return openSound; } }
        public SoundAsset PageTurnForwardSound { get { return pageTurnForwardSound; } }
        public SoundAsset PageTurnBackSound { get { return pageTurnBackSound; } }
    }
}
