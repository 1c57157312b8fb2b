/*
 * Drives a speed-dependent trail, spark particles and wind/whoosh audio for the ball from one
 * Update loop. Awake builds the trail, the optional spark system and two AudioSources only when
 * EnableEffects is set. Each frame Update measures the ball's speed, smooths it, maps it to a tier
 * from 0 to 4, and passes the smoothed speed to the trail, spark and audio updaters. Rising into
 * tier 2 or higher plays a one-shot sound. OnBallReset, OnBallPaused and SetEffectsActive let
 * other code clear or silence everything. Missing clips are replaced by synthesized ones held in
 * static caches shared by every instance.
 */
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.Audio;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Procedural, fiery speed visualizer for the ball: trail, sparks and wind/whistle audio.
    /// Purely local visual and audio; it reads the ball's position and Rigidbody velocity.
    /// The m_EffectsActive flag (set via SetEffectsActive) controls all local emission.
    /// </summary>
    [DisallowMultipleComponent]
    public class BallSpeedEffects : MonoBehaviour
    {
        [Header("Master")]
        [Tooltip("When off, no trail, sparks, or wind/whistle audio are created or played.")]
        public bool EnableEffects;

        [Header("Speed Thresholds (m/s)")]
        [Tooltip("Minimum speed before trail and wind audio activate")]
        public float MinSpeed = 5f;
        [Tooltip("Speed where trail turns into fiery golden yellow")]
        public float MediumSpeed = 12f;
        [Tooltip("Speed where trail turns into blazing red")]
        public float FastSpeed = 19f;
        [Tooltip("Speed where trail breaks into supersonic electric purple")]
        public float SupersonicSpeed = 25f;
        [Tooltip("Expected maximum ball speed for visual and audio normalization")]
        public float MaxSpeed = 28f;

        [Header("Trail Visuals")]
        [Tooltip("Material used by the TrailRenderer. If unassigned, automatically finds or creates one.")]
        public Material TrailMaterial;
        [Tooltip("Base width of the trail at the ball.")]
        public float TrailWidth = 0.95f;
        [Tooltip("Ribbon lifetime at low speeds.")]
        public float MinTrailTime = 0.16f;
        [Tooltip("Ribbon lifetime at maximum speed.")]
        public float MaxTrailTime = 0.44f;

        [Header("Trail Colors (White -> Yellow -> Blazing Red -> Purple)")]
        public Color Tier1White = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// EvaluateSpeedColor blends these across normalized speed with breakpoints at 0.35 and
        /// 0.70, not at the tier thresholds.
        /// </summary>
        public Color Tier2Yellow = new Color(1f, 0.9f, 0.15f, 1f);
        public Color Tier3Red = new Color(1f, 0.16f, 0.05f, 1f);
        public Color Tier4Purple = new Color(0.85f, 0.08f, 1f, 1f);

        /// <summary>
        /// Falls back to the trail material in SetupSparks when unassigned.
        /// </summary>
        public Material SparkMaterial;
        [Header("Particles (Embers / Sparks)")]
        [Tooltip("Emit trailing fire sparks and embers at medium/high speeds")]
        public bool EnableSparks = true;

        [Header("Audio")]
        [Tooltip("Looping wind and whistle sound. If unassigned, a high-quality procedural loop is generated.")]
        public AudioClip WindWhistleLoopClip;
        [Tooltip("One-shot whoosh/whip played when breaking into medium/fast tier.")]
        public AudioClip ThresholdBreakClip;
        [Tooltip("One-shot supersonic sonic boom whip played when breaking 25+ m/s.")]
        public AudioClip SupersonicBreakClip;
        [Range(0f, 1f)]
        public float MaxWindVolume = 0.82f;
        [Tooltip("Pitch of the wind/whistle loop at lowest speed threshold.")]
        public float MinPitch = 0.75f;
        [Tooltip("Pitch of the wind/whistle loop at supersonic speed.")]
        public float MaxPitch = 1.9f;
        /// <summary>
        /// Copied into both AudioSources only in SetupAudio, so changing these after Awake has no
        /// effect.
        /// </summary>
        public float AudioMinDistance = 3.5f;
        public float AudioMaxDistance = 55f;

        /// <summary>
        /// Starts at -10 so the first threshold sound is never blocked by the 0.35 s cooldown in
        /// TriggerThresholdAudio.
        /// </summary>
        private float m_LastThresholdSfxTime = -10f;

        private Rigidbody m_Body;
        private FootballBall m_Ball;

        private TrailRenderer m_Trail;
        private ParticleSystem m_Sparks;

        private AudioSource m_WindLoopSource;
        private AudioSource m_SfxSource;
        /// <summary>
        /// Runtime gate set by SetEffectsActive and seeded from EnableEffects in Awake. While it is
        /// false, Update mutes everything every frame.
        /// </summary>
        private bool m_EffectsActive = true;

        /// <summary>
        /// Reused every frame by UpdateTrail to avoid allocations. The alpha keys are filled once
        /// in Awake and the color keys are rewritten each frame.
        /// </summary>
        private readonly Gradient m_Gradient = new Gradient();
        private readonly GradientColorKey[] m_ColorKeys = new GradientColorKey[3];
        private readonly GradientAlphaKey[] m_AlphaKeys = new GradientAlphaKey[3];

        private Vector3 m_LastPosition;
        /// <summary>
        /// When false, the next MeasureSpeed skips the position delta instead of turning an
        /// unrelated jump into a speed.
        /// </summary>
        private bool m_HasLastPosition;
        /// <summary>
        /// Exponentially smoothed speed. It feeds tiering and all visuals, so brief spikes in the
        /// measured speed are softened.
        /// </summary>
        private float m_SmoothedSpeed;
        private int m_CurrentTier;

        public float CurrentSpeed => m_SmoothedSpeed;
        public int CurrentTier => m_CurrentTier;

        /// <summary>
        /// Static, so the synthesized clips are built once and then shared by all instances for as
        /// long as they exist.
        /// </summary>
        private static AudioClip s_CachedProceduralLoop;
        private static AudioClip s_CachedProceduralThreshold;
        private static AudioClip s_CachedProceduralSupersonic;

        private void Awake()
        {
            m_Body = GetComponent<Rigidbody>();
            m_Ball = GetComponent<FootballBall>();
            m_LastPosition = transform.position;
            // Set to true here so the very first MeasureSpeed can already compute a position
            // delta.
            m_HasLastPosition = true;

            m_EffectsActive = EnableEffects;

            if (!EnableEffects)
            {
                return;
            }

            SetupTrail();
            if (EnableSparks)
            {
                SetupSparks();
            }
            SetupAudio();

            // Trail opacity is fixed: 0.95 at the ball, 0.65 at 45% of the length, and transparent
            // at the end. Only the color keys change per frame.
            m_AlphaKeys[0] = new GradientAlphaKey(0.95f, 0f);
            m_AlphaKeys[1] = new GradientAlphaKey(0.65f, 0.45f);
            m_AlphaKeys[2] = new GradientAlphaKey(0f, 1f);
        }

        private void OnEnable()
        {
            m_LastPosition = transform.position;
            // Prevents the distance the ball moved while this component was disabled from being
            // read as speed on the first frame back.
            m_HasLastPosition = false;
            // OnDisable stopped the sparks; UpdateSparks only sets their emission.
            if (m_Sparks != null)
            {
                m_Sparks.Play();
            }
        }

        /// <summary>
        /// Trail emission comes back only through UpdateTrail, and the wind loop only through
        /// UpdateAudio, once the speed exceeds MinSpeed again.
        /// </summary>
        private void OnDisable()
        {
            if (m_Trail != null)
            {
                m_Trail.emitting = false;
            }
            if (m_Sparks != null)
            {
                m_Sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            if (m_WindLoopSource != null)
            {
                m_WindLoopSource.Stop();
            }
        }

        private void Update()
        {
            if (!EnableEffects)
            {
                return;
            }

            if (!m_EffectsActive)
            {
                MuteAndCeaseEmission();
                return;
            }

            float measuredSpeed = MeasureSpeed();
            // Lerp factor is deltaTime × 18. At 60 fps that is 0.3, so going from 0 toward a
            // measured 20 gives 6 after one frame. Below about 18 fps the factor reaches 1 and the
            // value snaps to the measurement.
            m_SmoothedSpeed = Mathf.Lerp(m_SmoothedSpeed, measuredSpeed, Time.deltaTime * 18f);

            int newTier = DetermineTier(m_SmoothedSpeed);
            // Only upward moves into tier 2 or higher make a sound. Entering tier 1 and any drop
            // are silent. A jump from 1 straight to 4 in one frame plays only the supersonic clip.
            if (newTier > m_CurrentTier && newTier >= 2)
            {
                TriggerThresholdAudio(newTier);
            }
            m_CurrentTier = newTier;

            UpdateTrail(m_SmoothedSpeed);
            if (EnableSparks && m_Sparks != null)
            {
                UpdateSparks(m_SmoothedSpeed);
            }
            UpdateAudio(m_SmoothedSpeed);
        }

        private float MeasureSpeed()
        {
            // Uses FootballBall.RenderPosition when that component exists, otherwise the transform
            // position.
            Vector3 pos = m_Ball != null ? m_Ball.RenderPosition : transform.position;
            float dt = Time.deltaTime;
            float positionSpeed = 0f;
            // The dt floor avoids dividing by a near-zero frame time. With no previous position,
            // the position speed stays 0.
            if (m_HasLastPosition && dt > 0.0001f)
            {
                float dist = Vector3.Distance(pos, m_LastPosition);
                // A move of more than 25 m in one frame counts as a teleport. OnBallReset clears
                // all state, this frame reports zero, and because m_HasLastPosition stays false,
                // the next frame has no position delta either.
                if (dist > 25f)
                {
                    OnBallReset();
                    m_LastPosition = pos;
                    return 0f;
                }
                positionSpeed = dist / dt;
            }
            m_LastPosition = pos;
            m_HasLastPosition = true;

            // A non-kinematic Rigidbody's velocity takes precedence. The position is still tracked
            // above so the teleport check and the kinematic fallback keep working.
            if (m_Body != null && !m_Body.isKinematic)
            {
                return m_Body.linearVelocity.magnitude;
            }
            return positionSpeed;
        }

        /// <summary>
        /// With the defaults, 4.9 m/s is tier 0, 12 m/s is tier 2 (not below MediumSpeed), and 25
        /// m/s or more is tier 4.
        /// </summary>
        private int DetermineTier(float speed)
        {
            if (speed < MinSpeed) return 0;
            if (speed < MediumSpeed) return 1;
            if (speed < FastSpeed) return 2;
            if (speed < SupersonicSpeed) return 3;
            return 4;
        }

        /// <summary>
        /// Example: an input of 0.5 uses the second band with t = (0.5 - 0.35) / 0.35 ≈ 0.43,
        /// partway from yellow to red. Callers clamp the input to 0..1.
        /// </summary>
        private Color EvaluateSpeedColor(float normSpeed)
        {
            if (normSpeed < 0.35f)
            {
                return Color.Lerp(Tier1White, Tier2Yellow, normSpeed / 0.35f);
            }
            if (normSpeed < 0.70f)
            {
                return Color.Lerp(Tier2Yellow, Tier3Red, (normSpeed - 0.35f) / 0.35f);
            }
            return Color.Lerp(Tier3Red, Tier4Purple, (normSpeed - 0.70f) / 0.30f);
        }

        private void UpdateTrail(float speed)
        {
            if (m_Trail == null)
            {
                return;
            }

            if (speed < MinSpeed)
            {
                m_Trail.emitting = false;
                return;
            }

            m_Trail.emitting = true;
            // Example with defaults: a speed of 16.5 gives (16.5 - 5) / 23 = 0.5. The lifetime
            // becomes 0.16 + 0.5 × 0.28 = 0.30 s, and the width multiplier halfway between 0.7125
            // and 1.2825, about 1.0.
            float normSpeed = Mathf.Clamp01((speed - MinSpeed) / Mathf.Max(0.1f, MaxSpeed - MinSpeed));
            m_Trail.time = Mathf.Lerp(MinTrailTime, MaxTrailTime, normSpeed);
            m_Trail.widthMultiplier = Mathf.Lerp(TrailWidth * 0.75f, TrailWidth * 1.35f, normSpeed);

            Color headColor = EvaluateSpeedColor(normSpeed);
            // The middle and end keys sample the color scale 0.22 and 0.45 lower, so the ribbon
            // cools toward white along its length. At normSpeed 0.3, the end clamps to 0, which is
            // pure Tier1White.
            Color tailColor = EvaluateSpeedColor(Mathf.Max(0f, normSpeed - 0.22f));
            Color fadeColor = EvaluateSpeedColor(Mathf.Max(0f, normSpeed - 0.45f));

            m_ColorKeys[0] = new GradientColorKey(headColor, 0f);
            m_ColorKeys[1] = new GradientColorKey(tailColor, 0.42f);
            m_ColorKeys[2] = new GradientColorKey(fadeColor, 1f);
            m_Gradient.SetKeys(m_ColorKeys, m_AlphaKeys);
            // Reassigned after SetKeys every frame so the renderer picks up the new keys.
            m_Trail.colorGradient = m_Gradient;
        }

        private void UpdateSparks(float speed)
        {
            // Emission is per distance travelled, so even above this threshold a ball that is not
            // moving spawns nothing.
            if (speed < MediumSpeed)
            {
                var emission = m_Sparks.emission;
                emission.rateOverDistance = 0f;
                return;
            }

            // Normalized from MediumSpeed rather than MinSpeed, so sparks sit lower on the color
            // scale than the trail head at the same speed. Example: at 20 m/s, (20 - 12) / 16 =
            // 0.5, which gives 13 particles per unit travelled.
            float normSpeed = Mathf.Clamp01((speed - MediumSpeed) / Mathf.Max(0.1f, MaxSpeed - MediumSpeed));
            Color sparkColor = EvaluateSpeedColor(normSpeed);

            var em = m_Sparks.emission;
            em.rateOverDistance = Mathf.Lerp(4.0f, 22.0f, normSpeed);

            var main = m_Sparks.main;
            main.startColor = new ParticleSystem.MinMaxGradient(sparkColor);
        }

        private void UpdateAudio(float speed)
        {
            if (m_WindLoopSource == null)
            {
                return;
            }

            if (speed < MinSpeed)
            {
                // Fades at 3.5 per second, so from the default 0.82 the volume reaches silence in
                // about 0.23 s. The source is stopped once the volume is effectively zero.
                m_WindLoopSource.volume = Mathf.MoveTowards(m_WindLoopSource.volume, 0f, Time.deltaTime * 3.5f);
                if (m_WindLoopSource.volume <= 0.001f && m_WindLoopSource.isPlaying)
                {
                    m_WindLoopSource.Stop();
                }
                return;
            }

            float normSpeed = Mathf.Clamp01((speed - MinSpeed) / Mathf.Max(0.1f, MaxSpeed - MinSpeed));
            // Example: at 16.5 m/s the normalized speed is 0.5, so the target volume is 0.15 + 0.5
            // × 0.67 = 0.485 and the target pitch is 0.75 + 0.5 × 1.15 = 1.325.
            float targetVol = Mathf.Lerp(0.15f, MaxWindVolume, normSpeed);
            float targetPitch = Mathf.Lerp(MinPitch, MaxPitch, normSpeed);

            if (!m_WindLoopSource.isPlaying)
            {
                m_WindLoopSource.Play();
            }

            // Volume moves linearly at 3.5 per second, while pitch eases exponentially at a rate
            // of 12, so pitch settles faster and more smoothly.
            m_WindLoopSource.volume = Mathf.MoveTowards(m_WindLoopSource.volume, targetVol, Time.deltaTime * 3.5f);
            m_WindLoopSource.pitch = Mathf.Lerp(m_WindLoopSource.pitch, targetPitch, Time.deltaTime * 12f);
        }

        private void TriggerThresholdAudio(int tier)
        {
            // Any call within 0.35 s of the previous attempt is dropped, not queued.
            if ((Time.time - m_LastThresholdSfxTime) < 0.35f) return;
            m_LastThresholdSfxTime = Time.time;

            if (m_SfxSource == null) return;
            AudioClip clip = null;
            float pitch = 1f;

            // Tier 4 plays the supersonic clip at pitch 1.35. Tier 3 plays the threshold clip at
            // 1.15, and tier 2 plays it at 1.0. The procedural getters return cached clips after
            // their first call.
            if (tier >= 4)
            {
                clip = SupersonicBreakClip != null ? SupersonicBreakClip : GetProceduralSupersonicClip();
                pitch = 1.35f;
            }
            else
            {
                clip = ThresholdBreakClip != null ? ThresholdBreakClip : GetProceduralThresholdClip();
                pitch = tier == 3 ? 1.15f : 1f;
            }

            if (clip != null)
            {
                m_SfxSource.pitch = pitch;
                m_SfxSource.PlayOneShot(clip, 0.85f);
            }
        }

        /// <summary>
        /// Stops new emission without clearing it, so trail segments and particles already spawned
        /// fade out naturally. OnBallReset, by contrast, clears them.
        /// </summary>
        private void MuteAndCeaseEmission()
        {
            if (m_Trail != null)
            {
                m_Trail.emitting = false;
            }
            if (m_Sparks != null)
            {
                var em = m_Sparks.emission;
                em.rateOverDistance = 0f;
            }
            if (m_WindLoopSource != null)
            {
                m_WindLoopSource.volume = 0f;
                m_WindLoopSource.Stop();
            }
        }

        /// <summary>
        /// Also called by MeasureSpeed when it detects a teleport. Resetting the tier to 0 means
        /// the next climb past tier 2 plays a sound again.
        /// </summary>
        public void OnBallReset()
        {
            m_SmoothedSpeed = 0f;
            m_CurrentTier = 0;
            m_HasLastPosition = false;

            if (m_Trail != null)
            {
                m_Trail.Clear();
                m_Trail.emitting = false;
            }
            if (m_Sparks != null)
            {
                m_Sparks.Clear();
            }
            if (m_WindLoopSource != null)
            {
                m_WindLoopSource.volume = 0f;
                m_WindLoopSource.Stop();
            }
        }

        /// <summary>
        /// Leaves m_EffectsActive unchanged, so the next Update resumes the effects if the ball is
        /// still moving fast enough.
        /// </summary>
        public void OnBallPaused()
        {
            MuteAndCeaseEmission();
        }

        /// <summary>
        /// Passing true does not restart anything directly. Update re-enables each effect as speed
        /// allows, and nothing happens while EnableEffects is false because Update returns first.
        /// </summary>
        public void SetEffectsActive(bool active)
        {
            m_EffectsActive = active;
            if (!active)
            {
                MuteAndCeaseEmission();
            }
        }

        private void SetupTrail()
        {
            // A child with this name that already has a TrailRenderer is reconfigured instead of
            // duplicated.
            Transform existing = transform.Find("BallSpeedTrail");
            if (existing != null)
            {
                m_Trail = existing.GetComponent<TrailRenderer>();
            }
            if (m_Trail == null)
            {
                GameObject obj = new GameObject("BallSpeedTrail");
                obj.transform.SetParent(transform, false);
                m_Trail = obj.AddComponent<TrailRenderer>();
            }

            m_Trail.alignment = LineAlignment.View;
            m_Trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m_Trail.receiveShadows = false;
            // A new trail point is added only after the ball moves 0.08 units, which limits the
            // vertex count at low speeds.
            m_Trail.minVertexDistance = 0.08f;
            m_Trail.autodestruct = false;
            m_Trail.emitting = false;
            m_Trail.time = MinTrailTime;

            // Full width at the ball, 0.8 at 35% of the length, and zero at the tail. UpdateTrail
            // scales this curve through widthMultiplier.
            AnimationCurve widthCurve = new AnimationCurve();
            widthCurve.AddKey(new Keyframe(0f, 1f, 0f, -0.6f));
            widthCurve.AddKey(new Keyframe(0.35f, 0.8f, -0.8f, -0.8f));
            widthCurve.AddKey(new Keyframe(1f, 0f, -1.2f, 0f));
            m_Trail.widthCurve = widthCurve;
            m_Trail.widthMultiplier = TrailWidth;

            if (TrailMaterial == null)
            {
                TrailMaterial = ResolveTrailMaterial();
            }
            if (TrailMaterial != null)
            {
                m_Trail.material = TrailMaterial;
            }
        }

        private Material ResolveTrailMaterial()
        {
            // Lookup order is a Resources asset, then a runtime material on the URP unlit particle
            // shader. If both fail it returns null, and the trail's current material is left as
            // is.
            Material loaded = Resources.Load<Material>("VFX/BallSpeedTrail");
            if (loaded != null)
            {
                return loaded;
            }
            Shader urpParticleUnlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (urpParticleUnlit != null)
            {
                Material mat = new Material(urpParticleUnlit);
                mat.name = "RuntimeBallTrail";
                // Configures URP transparent surface with alpha blending and no depth writes. The
                // base color is above 1 so vertex colors multiply into an HDR-bright result.
                mat.SetFloat("_Surface", 1f);
                mat.SetFloat("_Blend", 0f);
                mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetFloat("_ZWrite", 0f);
                // 3000 is the standard transparent render queue.
                mat.renderQueue = 3000;
                mat.SetColor("_BaseColor", new Color(3.5f, 3.5f, 3.5f, 1f));
                return mat;
            }
            return null;
        }

        private void SetupSparks()
        {
            Transform existing = transform.Find("BallSpeedSparks");
            if (existing != null)
            {
                m_Sparks = existing.GetComponent<ParticleSystem>();
            }
            if (m_Sparks == null)
            {
                GameObject obj = new GameObject("BallSpeedSparks");
                obj.transform.SetParent(transform, false);
                m_Sparks = obj.AddComponent<ParticleSystem>();
            }

            var main = m_Sparks.main;
            main.playOnAwake = true;
            main.loop = true;
            // World simulation with zero start speed leaves each spark hanging where it spawned,
            // so the sparks form a wake behind the moving ball.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 0.32f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
            // Caps the spark count. At 28 m/s and 22 particles per unit, with a 0.32 s lifetime,
            // about 197 would be alive at once, so this cap of 80 limits density at top speed.
            main.maxParticles = 80;

            var emission = m_Sparks.emission;
            // Both rates start at 0. UpdateSparks later drives only rateOverDistance.
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;

            var shape = m_Sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;

            var sizeLife = m_Sparks.sizeOverLifetime;
            sizeLife.enabled = true;
            // Each spark shrinks from full size to zero and fades from opaque to clear over its
            // lifetime. The color set per speed in UpdateSparks supplies the hue.
            AnimationCurve curve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            sizeLife.size = new ParticleSystem.MinMaxCurve(1f, curve);

            var colorLife = m_Sparks.colorOverLifetime;
            colorLife.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }
            );
            colorLife.color = grad;

            // This is the renderer Unity adds alongside every ParticleSystem.
            var renderer = m_Sparks.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            if (SparkMaterial == null)
            {
                SparkMaterial = ResolveSparkMaterial();
            }
            if (SparkMaterial != null)
            {
                renderer.material = SparkMaterial;
            }
        }

        private Material ResolveSparkMaterial()
        {
            // SetupTrail runs first in Awake, so this already reflects the resolved trail
            // material. It can still be null.
            return TrailMaterial;
        }

        private void SetupAudio()
        {
            // Two new sources are added on this GameObject: a looping 3D wind source that starts
            // silent, and a one-shot source.
            m_WindLoopSource = gameObject.AddComponent<AudioSource>();
            m_WindLoopSource.playOnAwake = false;
            m_WindLoopSource.loop = true;
            m_WindLoopSource.volume = 0f;
            m_WindLoopSource.spatialBlend = 1f;
            m_WindLoopSource.rolloffMode = AudioRolloffMode.Linear;
            m_WindLoopSource.minDistance = AudioMinDistance;
            m_WindLoopSource.maxDistance = AudioMaxDistance;
            // The wind loop gets slight Doppler shift, while the one-shots get none.
            m_WindLoopSource.dopplerLevel = 0.25f;

            m_SfxSource = gameObject.AddComponent<AudioSource>();
            m_SfxSource.playOnAwake = false;
            m_SfxSource.loop = false;
            m_SfxSource.volume = 0.85f;
            m_SfxSource.spatialBlend = 1f;
            m_SfxSource.rolloffMode = AudioRolloffMode.Linear;
            m_SfxSource.minDistance = AudioMinDistance;
            m_SfxSource.maxDistance = AudioMaxDistance;
            m_SfxSource.dopplerLevel = 0f;

            // When the Ball mixer group is unavailable, both sources keep their default output.
            AudioMixerGroup group = AudioUtility.GetAudioGroup(AudioUtility.AudioGroups.Ball);
            if (group != null)
            {
                m_WindLoopSource.outputAudioMixerGroup = group;
                m_SfxSource.outputAudioMixerGroup = group;
            }

            // After this method, each clip field holds either the assigned clip or a shared
            // procedural one.
            if (WindWhistleLoopClip == null)
            {
                WindWhistleLoopClip = ResolveWindLoopClip();
            }
            m_WindLoopSource.clip = WindWhistleLoopClip;

            if (ThresholdBreakClip == null)
            {
                ThresholdBreakClip = ResolveThresholdClip();
            }
            if (SupersonicBreakClip == null)
            {
                SupersonicBreakClip = ResolveSupersonicClip();
            }
        }

        private AudioClip ResolveWindLoopClip()
        {
            return GetProceduralWindLoopClip();
        }

        private AudioClip ResolveThresholdClip()
        {
            return GetProceduralThresholdClip();
        }

        private AudioClip ResolveSupersonicClip()
        {
            return GetProceduralSupersonicClip();
        }

        /// <summary>
        /// Builds a 1.6 s mono clip at 44100 Hz (70560 samples) from filtered noise plus two sine
        /// tones. It seam-blends the ends for looping, peak-normalizes, and caches the result. The
        /// fixed seed makes every generation identical.
        /// </summary>
        public static AudioClip GetProceduralWindLoopClip()
        {
            if (s_CachedProceduralLoop != null)
            {
                return s_CachedProceduralLoop;
            }

            const int sampleRate = 44100;
            const float durationSeconds = 1.6f;
            int sampleCount = Mathf.RoundToInt(sampleRate * durationSeconds);
            float[] data = new float[sampleCount];

            float lpL = 0f;
            float lpR = 0f;
            System.Random rng = new System.Random(1337);

            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / sampleRate;
                float noiseRaw = (float)(rng.NextDouble() * 2.0 - 1.0);

                // Two one-pole low-pass filters fed with the same noise. The larger 0.992
                // coefficient smooths more and gives a darker rumble, while 0.960 keeps more hiss.
                // Their average is the air noise.
                lpL = (0.992f * lpL) + noiseRaw * 0.04f;
                lpR = (0.960f * lpR) + noiseRaw * 0.08f;
                float airNoise = (lpL + lpR) * 0.5f;

                float whistleFreq = 5780.531f;
                // A slow sine adds up to ±0.4 radians of phase wobble to the whistle tone. A
                // second, higher fixed sine sits quietly on top.
                float vibrato = Mathf.Sin(18.849556f * t) * 0.4f;
                float whistle = Mathf.Sin((whistleFreq * t) + vibrato) * 0.16f;
                float highShimmer = Mathf.Sin(9676.105f * t) * 0.07f;

                data[i] = airNoise * 0.7f + whistle + highShimmer;
            }

            // The last 2200 samples are blended into the first 2200 so the loop wraps without a
            // click. The start fades from the tail's value into its own, and the tail fades from
            // its own value into the new first sample, which the wrap reaches next.
            int crossfade = 2200;
            for (int i = 0; i < crossfade; i++)
            {
                float alpha = (float)i / crossfade;
                // The tail index walks the last 2200 samples (about 50 ms) in step with i. By the
                // time the tail is blended, data[0] already holds the rewritten first sample,
                // which equals the original first tail sample.
                int idxEnd = sampleCount - crossfade + i;
                float s0 = data[i];
                float s1 = data[idxEnd];
                data[i] = Mathf.Lerp(s1, s0, alpha);
                data[idxEnd] = Mathf.Lerp(s1, data[0], alpha);
            }

            // Scales the loudest sample to 0.8. The 0.001 floor avoids dividing by zero if every
            // sample is silent.
            float maxAbs = 0.001f;
            for (int i = 0; i < sampleCount; i++)
            {
                maxAbs = Mathf.Max(maxAbs, Mathf.Abs(data[i]));
            }
            float norm = 0.8f / maxAbs;
            for (int i = 0; i < sampleCount; i++)
            {
                data[i] *= norm;
            }

            // Creates a non-streamed mono clip at 44100 Hz and copies the samples in from offset
            // 0.
            s_CachedProceduralLoop = AudioClip.Create("BallWindWhistleLoop", sampleCount, 1, sampleRate, false);
            s_CachedProceduralLoop.SetData(data, 0);
            return s_CachedProceduralLoop;
        }

        /// <summary>
        /// Synthesizes a cached 0.32 s whip (14112 samples): a downward-sweeping sine mixed with
        /// noise under an attack/decay envelope. The fixed seed makes every generation identical.
        /// </summary>
        public static AudioClip GetProceduralThresholdClip()
        {
            if (s_CachedProceduralThreshold != null)
            {
                return s_CachedProceduralThreshold;
            }

            const int sampleRate = 44100;
            const float duration = 0.32f;
            int sampleCount = Mathf.RoundToInt(sampleRate * duration);
            float[] data = new float[sampleCount];

            System.Random rng = new System.Random(42);
            float phase = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                // Here t is normalized 0..1 across the clip, not seconds as in the wind loop.
                float t = (float)i / sampleCount;
                // The sweep follows t², so the pitch falls slowly at first and then faster. At t =
                // 0.5 it is 1400 - 0.25 × 1140 = 1115 Hz.
                float freq = Mathf.Lerp(1400f, 260f, t * t);
                // Accumulating phase from the instantaneous frequency keeps the waveform
                // continuous while the pitch changes. Using freq × t directly would make it jump.
                phase += (2f * Mathf.PI * freq) / sampleRate;

                // Linear attack over the first 6% (about 19 ms), then a (1 - t)^2.2 decay that
                // reaches zero at the end.
                float env = t < 0.06f ? (t / 0.06f) : Mathf.Pow(1f - t, 2.2f);

                float tone = Mathf.Sin(phase);
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.35f;
                data[i] = (tone * 0.75f + noise) * env;
            }

            s_CachedProceduralThreshold = AudioClip.Create("BallThresholdWhip", sampleCount, 1, sampleRate, false);
            s_CachedProceduralThreshold.SetData(data, 0);
            return s_CachedProceduralThreshold;
        }

        /// <summary>
        /// Synthesizes a cached, longer 0.42 s whip (18522 samples). It sweeps from 2200 Hz to 320
        /// Hz and uses a faster 4% attack.
        /// </summary>
        public static AudioClip GetProceduralSupersonicClip()
        {
            if (s_CachedProceduralSupersonic != null)
            {
                return s_CachedProceduralSupersonic;
            }

            const int sampleRate = 44100;
            const float duration = 0.42f;
            int sampleCount = Mathf.RoundToInt(sampleRate * duration);
            float[] data = new float[sampleCount];

            System.Random rng = new System.Random(99);
            float phase = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / sampleCount;
                float freq = Mathf.Lerp(2200f, 320f, t * t);
                phase += (2f * Mathf.PI * freq) / sampleRate;

                float env = t < 0.04f ? (t / 0.04f) : Mathf.Pow(1f - t, 2.0f);

                float carrier = Mathf.Sin(phase);
                // A second sine at 1.5× the running phase stays at a fixed 3:2 ratio to the
                // carrier throughout the sweep.
                float flutter = Mathf.Sin(phase * 1.5f) * 0.3f;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.45f;

                data[i] = (carrier + flutter + noise) * env * 0.75f;
            }

            s_CachedProceduralSupersonic = AudioClip.Create("BallSupersonicWhip", sampleCount, 1, sampleRate, false);
            s_CachedProceduralSupersonic.SetData(data, 0);
            return s_CachedProceduralSupersonic;
        }
    }
}
