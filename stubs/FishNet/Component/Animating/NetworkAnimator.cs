// Replacement for FishNet's FishNet.Component.Animating.NetworkAnimator (see README): holds the Animator it
// synchronizes. In one process the host client sees the server's own Animator: nothing to send.
using FishNet.Object;
using UnityEngine;

namespace FishNet.Component.Animating
{
    [DisallowMultipleComponent]
    public sealed class NetworkAnimator : NetworkBehaviour
    {
        [SerializeField]
        private Animator _animator;

        public void SetAnimator(Animator animator)
        {
            _animator = animator;
        }

        private void Awake()
        {
            if (_animator == null)
                _animator = GetComponent<Animator>();
        }
    }
}
