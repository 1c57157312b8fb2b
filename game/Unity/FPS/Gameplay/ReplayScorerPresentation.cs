/*
 * Abstract MonoBehaviour contract for showing a replayed scorer: subclasses report Ready, take
 * setup in Prepare, then handle Present, Fire and Clear.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public abstract class ReplayScorerPresentation : MonoBehaviour
    {
        public abstract bool Ready { get; }
        public abstract void Prepare(ReplayAppearance appearance, NetworkPlayer source, Camera camera);

        public abstract void Present(bool visible, int weapon, float speed, bool grounded, float time);

        public abstract void Fire(int weapon);
        public abstract void Clear();
    }
}
