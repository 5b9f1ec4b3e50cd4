/*
 * Base for logic listeners: it holds a listening flag and performs one-time registration when
 * listening is switched on, either from Start using startListening or from an earlier
 * SetListening(true) call. Registration runs RegisterTargets and then RegisterEvents, both empty
 * here for subclasses to fill.
 */
using UnityEngine;

namespace Elnevel
{
	namespace Logic
	{
		public class LogicListener : MonoBehaviour
		{
			[SerializeField]
			private bool startListening = true;

			private bool isListening;

			public bool IsListening { get { return isListening; } }

			protected bool HasInitialized { get; private set; }


			// =========================================================================
			// Lifecycle
			// =========================================================================
			private void Start()
			{
				SetListening(startListening);
			}

			private void Initialize()
			{
				RegisterTargets();
				RegisterEvents();

				HasInitialized = true;
			}

			protected void TryInitialize()
			{
				if (!HasInitialized)
				{
					Initialize();
				}
			}


			// =========================================================================
			// Mutators
			// =========================================================================
			public void SetListening(bool value)
			{
				// Turning listening off only flips the flag; nothing registered is undone, so
				// handlers must check IsListening themselves.
				isListening = value;

				if (value)
				{
					TryInitialize();
				}
			}


			// =========================================================================
			// Registration
			// =========================================================================
			protected virtual void RegisterTargets()
			{

			}

			protected virtual void RegisterEvents()
			{

			}
		}
	}
}
