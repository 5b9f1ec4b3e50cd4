/*
 * Plain data record of one heard sound: its source, instigator, sound type, position and time.
 */
namespace Elnevel.AI {

using Elnevel.Sound;
using UnityEngine;

public class AIHearInfo {

    public SoundSource source;
    public GameObject instigator;
    public AISoundType soundType;
    public Vector3 position;
    public float time;

}

}
