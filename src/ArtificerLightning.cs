/*
 * Creates a short-lived lightning strike at a point: a jagged beam rising from the impact, three
 * staggered expanding rings, a fading light and layered thunder audio. Strike spawns the object
 * and Begin builds the renderers, light and audio. Update then advances the elapsed time each
 * frame to re-jitter the beam, dim the light and grow the rings. PlacementThunder only plays a
 * quieter sound. Procedural fallback clips are synthesized on first use and cached in static
 * fields shared by every strike.
 */
using UnityEngine;
namespace Artificer
{
    internal sealed class ArtificerLightning : MonoBehaviour
    {
        private LineRenderer beam;
        private LineRenderer[] rings;
        private Light flash;
        private float elapsed;
        private const float Lifetime = .85f;
        private static AudioClip fallbackThunder;
        private static AudioClip lightningCrack;
        internal static void Strike(Vector3 impact, AudioClip vanillaSound)
        {
            GameObject strike = new("Artificer obliterator lightning") { transform = { position = impact } };
            strike.AddComponent<ArtificerLightning>().Begin(vanillaSound);
            // The object outlives its sound: a 7 s clip keeps it for 7.3 s, while a missing or
            // short clip still gets the five-second minimum.
            Object.Destroy(strike, Mathf.Max(5f, vanillaSound ? vanillaSound.length + .3f : 0f));
        }
        internal static void PlacementThunder(Vector3 position)
        {
            GameObject source = new("Artificer obliterator placement thunder") { transform = { position = position } };
            AudioSource audio = source.AddComponent<AudioSource>();
            audio.spatialBlend = 1f; audio.minDistance = 4f; audio.maxDistance = 65f; audio.volume = .11f;
            // Uses the plugin's placement clip if it returns one, otherwise the synthesized
            // thunder.
            AudioClip sound = ArtificerPlugin.GetPlacementSound() ?? MakeThunder();
            audio.PlayOneShot(sound);
            Object.Destroy(source, Mathf.Max(5f, sound.length + .3f));
        }
        private void Begin(AudioClip sound)
        {
            beam = gameObject.AddComponent<LineRenderer>();
            beam.useWorldSpace = false; beam.positionCount = 21; beam.startWidth = .16f; beam.endWidth = .4f; beam.numCapVertices = 3;
            // Tries each shader in turn. The resulting material is also reused by the rings and is
            // destroyed in OnDestroy.
            beam.material = new Material(Shader.Find("Particles/Additive") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard"));
            beam.startColor = new Color(.65f, .9f, 1f, 1f); beam.endColor = new Color(.85f, .98f, 1f);
            // layered shockwave bursts for a larger, unmistakable impact
            rings = new LineRenderer[3];
            for (int layer = 0; layer < rings.Length; layer++)
            {
                GameObject ringObject = new("Blue strike ring");
                ringObject.transform.SetParent(transform, false);
                LineRenderer layerRing = ringObject.AddComponent<LineRenderer>();
                layerRing.useWorldSpace = false;
                layerRing.positionCount = 65;
                layerRing.material = beam.material;
                layerRing.startWidth = layerRing.endWidth = .13f;
                rings[layer] = layerRing;
            }
            flash = gameObject.AddComponent<Light>();
            flash.color = new Color(.4f, .8f, 1f); flash.range = 16f; flash.intensity = 9f;
            AudioSource audio = gameObject.AddComponent<AudioSource>();
            audio.spatialBlend = 1f; audio.minDistance = 4f; audio.maxDistance = 65f; audio.volume = .3f;
            audio.PlayOneShot(sound ?? MakeThunder());
            // The crack plays at 0.27 of the source's 0.3 volume, layered over the main thunder.
            audio.PlayOneShot(MakeLightningCrack(), .27f);
            Redraw(); RedrawRings();
        }
        private void Update()
        {
            elapsed += Time.deltaTime;
            // Does nothing if Begin has not built the beam yet.
            if (beam == null) return;
            // The beam shows for the first 0.52 s. The light fades linearly to zero over 0.6 s, so
            // at 0.3 s its intensity is 4.5.
            beam.enabled = elapsed < .52f;
            if (flash) flash.intensity = 9f * Mathf.Clamp01(1f - elapsed / .6f);
            if (beam.enabled) Redraw();
            RedrawRings();
        }
        /// <summary>
        /// Frees the per-strike material that the beam and rings share.
        /// </summary>
        private void OnDestroy() { if (beam != null) Destroy(beam.sharedMaterial); }
        private void RedrawRings()
        {
            if (rings == null) return;
            for (int layer = 0; layer < rings.Length; layer++)
            {
                // Each layer starts 0.09 s after the previous one. At elapsed 0.44 s, layer 2 has
                // p = (0.44 − 0.18) / 0.52 = 0.5, giving a radius of 4.35 and alpha 0.4. Once p
                // reaches 1 the ring is hidden, so all rings are gone by 0.70 s.
                float p = Mathf.Clamp01((elapsed - layer * .09f) / .52f);
                LineRenderer ring = rings[layer];
                ring.enabled = elapsed >= layer * .09f && p < 1f;
                if (!ring.enabled) continue;
                float radius = .7f + 7.3f*p;
                Color color = new Color(.28f,.74f,1f,.8f*(1f-p));
                ring.startColor = ring.endColor = color;
                for (int i = 0; i < ring.positionCount; i++) {
                    // Dividing by positionCount − 1 puts the last of the 65 points at 2π, on top
                    // of the first, which closes the loop.
                    float angle = i*Mathf.PI*2f/(ring.positionCount-1);
                    ring.SetPosition(i,new Vector3(Mathf.Cos(angle)*radius,-.25f,Mathf.Sin(angle)*radius));
                }
            }
        }
        private void Redraw()
        {
            for (int i = 0; i < beam.positionCount; i++) {
                // The 21 points climb 0 to 55 units up in steps of 2.75. Only the interior points
                // sway by up to ±0.42, so the bolt stays anchored at the impact and at its top.
                float t = 55.0f * i / (beam.positionCount - 1); float sway = i == 0 || i == beam.positionCount - 1 ? 0f : .42f;
                beam.SetPosition(i, new Vector3(Random.Range(-sway, sway), t, Random.Range(-sway, sway)));
            }
        }
        private static AudioClip MakeLightningCrack() {
            if (lightningCrack != null) return lightningCrack;
            // 5512 samples at 22050 Hz is about a quarter second of one-pole low-passed noise with
            // a fast exponential decay.
            float[] samples = new float[5512]; float filtered = 0f;
            for (int i = 0; i < samples.Length; i++) {
                float seconds = i / 22050f;
                filtered = filtered * .65f + Random.Range(-1f, 1f) * .35f;
                samples[i] = filtered * Mathf.Exp(-seconds * 22f) * .65f;
            }
            int cursor = 0;
            // Streams samples from the cursor. The position callback below resets the cursor when
            // Unity seeks, so replays restart from the beginning.
            AudioClip.PCMReaderCallback read = data => {
                int count = Mathf.Min(data.Length, samples.Length - cursor);
                if (count > 0) System.Array.Copy(samples, cursor, data, 0, count);
                cursor += count;
            };
            lightningCrack = AudioClip.Create("Artificer lightning crack", samples.Length, 1, 22050, false, read, position => cursor = position);
            return lightningCrack;
        }
        private static AudioClip MakeThunder()
        {
            if (fallbackThunder != null) return fallbackThunder;
            // 110250 samples is five seconds at 22050 Hz. Two cascaded low-pass filters give
            // rumble, and the envelope ramps in over 0.2 s before slowly decaying. The output is
            // clamped to ±1.
            float[] samples = new float[110250]; float noise = 0, slow = 0;
            for (int i = 0; i < samples.Length; i++) { float s = i / 22050f; noise = noise * .92f + Random.Range(-1f, 1f) * .08f; slow = slow * .995f + noise * .005f;
                float envelope = Mathf.Min(1f, s * 5f) * Mathf.Exp(-s * .43f); float low = noise * .45f + slow * 3.6f; samples[i] = Mathf.Clamp(low * envelope, -1f, 1f); }
            int cursor = 0;
            AudioClip.PCMReaderCallback read = data => { int count = Mathf.Min(data.Length, samples.Length - cursor); if (count > 0) System.Array.Copy(samples, cursor, data, 0, count); cursor += count; };
            void position(int at) { cursor = at; }
            return fallbackThunder = AudioClip.Create("Artificer long thunder", samples.Length, 1, 22050, false, read, position);
        }
    }
}
