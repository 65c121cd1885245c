using UnityEngine;

namespace PirateToken
{
    // Lives on the plug-in's lasting object, so the token's sound carries over the load into P-T. It
    // plays once when the token is activated on the current difficulty.
    public class TokenEffect : MonoBehaviour
    {
        bool wasActivated;

        void Update()
        {
            bool activated = Progress.Activated(Progress.Difficulty);
            if (activated && !wasActivated) Play();
            wasActivated = activated;
        }

        void Play()
        {
            // The game's own bell stands in when no sound was loaded, as in TokenReveal.
            var clip = Plugin.TokenSound != null ? Plugin.TokenSound : A.Load<AudioClip>("Assets/Sounds/Environment/BellBig.ogg");
            if (clip == null) return;
            var aud = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
            aud.spatialBlend = 0f; // flat, wherever the player stands
            aud.clip = clip;
            aud.Play();
            Plugin.Log.LogInfo("P-RANK TOKEN sound playing.");
        }
    }
}
