/*
 * Describes a sound path as points with a length, blocked value and status, and pairs a component
 * with a required OffMeshLink.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Elnevel.Sound
{
    public struct SoundPath
	{
		public static SoundPath Invalid => new SoundPath
		{
			points = new Vector3[0],
			length = 0,
			blocked = 0,
			status = SoundPathStatus.Invalid
		};

		public Vector3[] points;
		public float length;
		public float blocked;
		public SoundPathStatus status;
		
		/// <summary>
		/// Checks only the points, so both Invalid and default(SoundPath) are invalid regardless of
		/// status.
		/// </summary>
		public bool IsValid => points != null && points.Length > 0;
	}
	
	[RequireComponent(typeof(OffMeshLink))]
	public class SoundPathLink : MonoBehaviour
	{
		public OffMeshLink navLink;
	}
}
