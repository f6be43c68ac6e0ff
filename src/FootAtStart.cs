/*
 * Calls Foot.Setup once, as the game starts, then destroys its own game object.
 */
using KSP;
using UnityEngine;

namespace OnFoot
{
	[KSPAddon(KSPAddon.Startup.Instantly, true)]
	public sealed class FootAtStart : MonoBehaviour
	{
		void Awake()
		{
			Foot.Setup();
			Destroy(gameObject);
		}
	}
}
