using UnityEngine;

namespace Omshaq
{
    /// <summary>
    /// Relays animation events from the animated model to the AI script, which lives on another
    /// object.
    /// </summary>
    public class OmshaqAnimationEvents : MonoBehaviour
    {
        public OmshaqAI mainScript;

        // Called by the charge animation's foot-strike keyframes.
        public void Footstep()
        {
            mainScript.PlayFootstep();
        }
    }
}
