// Stand-in for the character controller library that the game uses, written from the calls
// that src/TheHybrid makes. It moves nothing.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            Capsule.radius = radius;
            Capsule.height = height;
            Capsule.center = new Vector3(0, yOffset, 0);
        }
    }
}
