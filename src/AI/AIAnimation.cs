/*
 * Bit flags naming animation layers, which combine into a mask, and a plain index list of
 * sub-models.
 */
using System;

namespace Elnevel.AI
{
    public enum AIAnimationLayerFlags
	{
		None		= 0,
		Action		= (1 << 0),
		Motion		= (1 << 1),
		Grip		= (1 << 2),
		Upperbody	= (1 << 3),
		Head		= (1 << 4),
		LipSync		= (1 << 5)
	}

	public enum AISubModels
	{
		Head,
		Body,
		Torso,
		Knees,
		Feet
	}
}
