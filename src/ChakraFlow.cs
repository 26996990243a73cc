/*
 * Spins the object about local Y at turn degrees per second.
 */
using UnityEngine;
namespace YoungNeji {
public class ChakraFlow : MonoBehaviour { public float turn = 540f, phase;
    void Update() => transform.localRotation=Quaternion.Euler(0,phase+Time.time*turn,0); }
}
