// Stand-in for the game's gear part holder (namespace Gear), which cannot run here. The game calls
// OnAllPartsSpawned once a gear's parts exist and OnDestroy when it goes; here the example does.
// Both stay out of line so the plug-in's Harmony postfixes always run.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gear
{
    public class GearPartHolder : MonoBehaviour
    {
        public GearIDRange? GearIDRange { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAllPartsSpawned()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
        }
    }

    public sealed class GearIDRange
    {
        /// <summary>The PlayFab item instance id; null for a deployed sentry.</summary>
        public string? PlayfabItemInstanceId { get; set; }
    }
}
