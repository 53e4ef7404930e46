/*
 * Forwards collision enter and stay events on its own object to a DismemberedBodyPartSettler for
 * ground detection. Events are dropped until Initialize sets the owner.
 */
using UnityEngine;

namespace DorviNix.Enemies
{
    public sealed class DismemberedBodyPartCollisionRelay : MonoBehaviour
    {
        private DismemberedBodyPartSettler owner;

        public void Initialize(DismemberedBodyPartSettler settler)
        {
            owner = settler;
        }

        private void OnCollisionEnter(Collision collision)
        {
            owner?.RegisterExternalCollision(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            owner?.RegisterExternalCollision(collision);
        }
    }
}
