/*
 * Swallows objects on the splash layers that enter its trigger, then moves them to an output point
 * or destroys them, and it can clog. When clogging is allowed, objects without health, or with
 * indestructible health, clog it at once. Other objects add their mass, or 1 without a
 * PhysicsBehaviour, until clogLimit is reached. A clog disables the trigger and raises the clog
 * effect, and after that Flush only plays the splash effect.
 */
using UnityEngine;
using Elnevel.Entity;
using Elnevel.VFX;

namespace Elnevel.World
{
	public class Latrine : MonoBehaviour
	{
		#region Variables & Properties

		public float clogLimit = 10.0f;
		public float clogHeight = 1.0f;

		public LayerMask splashLayer = LayerHelper.CreateMask(LayerTypes.PhysicsSmall);
		public bool canClog = false;

		public VFXSystem splashVFX;
		public GameObject clogFX;

		public Transform outputTarget;

		private const float splashDelay = 0.5f;

		private bool isClogged;
		private float clogAmount;
		private float splashDelayTimer;

		private BoxCollider boxCollider;

		#endregion

		#region Monobehaviour Callbacks

		private void Awake()
		{
			boxCollider = GetComponent<BoxCollider>();
		}

		private void Start()
		{
			clogAmount = 0.0f;
		}

		private void Update()
		{
			if (splashDelayTimer > 0.0f)
			{
				splashDelayTimer -= Time.deltaTime;
			}
		}

		private void OnTriggerEnter(Collider other)
		{
			if (isClogged)
				return;
			
			GameObject item = other.gameObject;

			if (LayerHelper.Contains(splashLayer, item.layer))
			{
				item.TryGetComponent(out PhysicsBehaviour physicsBehaviour);
				item.TryGetComponent(out EntityHealth entityhealth);

				float itemsize = 0.0f;

				bool unclogable = !entityhealth || entityhealth.Indestructible;

				// Such objects are never moved or destroyed below, so they stay where they landed.
				if (canClog && unclogable)
				{
					clogAmount = clogLimit;
					isClogged = true;
					boxCollider.enabled = false;
					clogFX.transform.position += Vector3.up * clogHeight;
				}

				if (physicsBehaviour)
				{
					if (physicsBehaviour.LightSource)
					{
						physicsBehaviour.LightSource.SetLit(false, gameObject, true);
					}

					itemsize += physicsBehaviour.Mass;
				}
				else
				{
					itemsize++;
				}

				if (canClog && !unclogable)
				{
					// For example, with a limit of 10, three objects of mass 4 give totals of 4, 8
					// and 12, so the third one clogs it.
					clogAmount += itemsize;
					if (clogAmount >= clogLimit)
					{
						isClogged = true;
						boxCollider.enabled = false;
						clogFX.transform.position += Vector3.up * clogHeight;
					}
				}
				
				if (!unclogable)
				{
					if (outputTarget)
					{
						// We can set the parent to the physics dynamic transform, because latrine destruction will clear all contents anyway
						item.transform.SetParent(GameObjectGenerator.DynamicTransform);
						item.transform.SetPositionAndRotation(outputTarget.position, outputTarget.rotation);
					}
					else
					{
						if (entityhealth)
						{
							entityhealth.Kill();
						}
						else
						{
							Destroy(item);
						}
					}
				}
			}
		}

		#endregion

		public void Flush(bool enableFlush)
		{
			if (enableFlush)
			{
				splashVFX.Play();
			}

			if (isClogged)
				return;

			// Flushing opens the trigger and false closes it, but a clog keeps it closed either
			// way.
			boxCollider.enabled = enableFlush;
		}
	}
}
