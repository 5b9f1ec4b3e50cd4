/*
 * Bit flags for the motion and NavMesh link cases of mobility force damage.
 */
using UnityEngine;

namespace Elnevel.AI
{
	public enum AIMobilityForceDamageFlags
	{
		None            = 0,
		Motion          = 1 << 0,
		NavMeshLink     = 1 << 1
	}
}
