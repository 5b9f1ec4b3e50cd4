/*
 * Triggers a blood splat by playing the assigned particle effect and turning on the decal
 * generator.
 */
using Elnevel.Rendering;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.World
{
	public class BloodSplatGenerator : MonoBehaviour
	{
		[SerializeField]
		private VFXSystem particleFX;
		[SerializeField]
		private DecalGenerator decalGenerator;
		[SerializeField]
		private DynamicProbeLighting probeReader;

		public void Play()
		{
			// An unassigned or destroyed Unity reference tests false, so that step is simply
			// skipped.
			if (particleFX)
			{
				particleFX.Play();
			}

			if (decalGenerator)
			{
				decalGenerator.enabled = true;
			}
		}
	}
}
